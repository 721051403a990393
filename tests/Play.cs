using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;

// The plug-in is loaded once per process, so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaNex.Casino.Tests;

// Joins the plug-in as the example does, and sets up a lobby or a match on it.
internal static class Play
{
    internal static readonly StringWriter Log = new();

    static Play()
    {
        Console.SetOut(Log);
        Example.Boot();
    }

    internal static ConfigEntry<bool> Switch => Example.Plugin.Config.Bind("Mod", "Enabled", true, "");

    // Before a match: this machine hosts, the plug-in and the rule are on, the numbers at their defaults.
    internal static void Lobby()
    {
        GameState.Current?.EndMatch();
        foreach (UiWindow w in Ui.Windows) w.Close();
        ModCore.ModCore.Lobby.IsHost = true;
        Switch.Value = true;
        Casino.Rule.TrySet(true);
        foreach (var (rule, _) in Casino.Numbers) rule.TrySet(rule.Default);
        // A frame after any data load, so that the look answers again.
        UnityEngine.Engine.RunFrame();
    }

    // Ada, on this machine, against Bot; Ada has a University and a Casino when built.
    internal static (GameState State, Island Island, Building Casino) Match(uint seed = 7, bool build = true, bool adaIsAI = false)
    {
        Lobby();
        var state = GameState.StartMatch(seed, new Player { UserName = "Ada", IsAI = adaIsAI, civilization = Civilization.Viking },
            new Player { UserName = "Bot", IsAI = true });
        var island = state.IslandOf(state.LocalPlayer);
        if (!build) return (state, island, null);
        island.Build(Type(BuildingTypeName.University), 2, 3);
        return (state, island, island.Build(Type(BuildingTypeName.Casino), 4, 3));
    }

    internal static BuildingType Type(BuildingTypeName name) => GameData.Types.typesByName[name];
    internal static UiWindow Window => Ui.Windows.Last();
    internal static bool Spin(Island island) => ModCore.ModCore.BuildActions.Send(Wheel.SpinAction, CasinoType.Find(island.grid));
    internal static int Gold(Island island) => island.statistics.Storage.stored.gold;
}
