using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DiceKingdoms.Game;

namespace MelsaNex.Casino;

internal static partial class Wheel
{
    // The wheel's seed for one player in this turn's disasters phase, built only from what every
    // machine shares: the game's disasters seed for the turn and the player's name. The list is
    // not read, so the game's list and the same list with the wheel's occurrences appended give
    // the same seed, and a turn on which the game rolled no disaster still turns the wheel.
    static bool SeedOf(Il2CppReferenceArray<DisasterOccurrence> occurrences, Disasters disasters, Player player, out uint seed)
    {
        seed = 0;
        if (disasters == null || player == null || string.IsNullOrEmpty(player.UserName)) { return false; }
        // FNV-1a over the name: string.GetHashCode differs from one process to the next.
        uint name = 2166136261u;
        foreach (char c in player.UserName) { name = (name ^ c) * 16777619u; }
        seed = (disasters.seed ^ name) * 2654435761u + name;
        return true;
    }
}
