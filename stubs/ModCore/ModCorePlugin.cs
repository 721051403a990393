// Stand-in for the mod framework: its own plug-in, which hooks the game so that the framework
// learns when the game data loads and when a match starts and ends. The framework cannot be had
// here; the host loads this with PluginLoader.Load<ModCorePlugin>() before any plug-in that uses it.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Game;
using MelsaNex.ModCore.Tools;

namespace MelsaNex.ModCore
{
    [BepInPlugin("MelsaNex.ModCore", "ModCore", "1.0.0")]
    public sealed class ModCorePlugin : BasePlugin
    {
        public override void Load()
        {
            var patcher = new Patcher("MelsaNex.ModCore", Log);
            // Kept for the parts that log or patch later (texts, building limits).
            ModCore.Log = Log;
            ModCore.Patcher = patcher;
            patcher.Patch(typeof(GameData), "Load", typeof(ModCorePlugin), null, nameof(DataLoaded));
            patcher.Patch(typeof(GameState), "StartMatch", typeof(ModCorePlugin), null, nameof(MatchStarted));
            patcher.Patch(typeof(GameState), "EndMatch", typeof(ModCorePlugin), null, nameof(MatchEnded));
            patcher.Summary();
        }

        // Postfixes, so that the game has finished its own work when the framework's events run.
        private static void DataLoaded() => ModCore.Civilizations.RaiseLoaded();
        private static void MatchStarted(GameState __result) => ModCore.Match.Start(__result);
        private static void MatchEnded() => ModCore.Match.End();
    }
}
