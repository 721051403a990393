// The start: does the loader's and the game's part through the stand-ins, so that every part of
// the plug-in runs, and prints what the plug-in and the game answer at each step.
using System;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.Casino;
using MelsaNex.ModCore;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using UnityEngine;

/// <summary>
/// Drives one scripted session from start to end and prints what it sees. Boot loads the two
/// plug-ins and the game data once per process. Main then turns on the Casino setting through
/// OpenSettings, starts a match, builds, opens the wheel window from the build menu, spins,
/// advances a turn and closes the window. After each step it calls Print to list the open window's
/// labelled widgets. The steps must run in this order, because each one looks up a window, button
/// or building that an earlier step opened or made.
/// </summary>
public static class Example
{
    public static void Main()
    {
        Step("the loader loads the framework and the plug-in; the game loads its data");
        Boot();

        Step("the host turns the Casino rule on in the settings");
        UiWindow settings = OpenSettings();
        // The toggle is found by its label. The ! only silences the nullable warning, so a missing
        // toggle fails at Click with a NullReferenceException.
        settings.Body.Find<UiToggle>("Casino")!.Click();
        Print(settings);
        settings.Close();

        Step("a match starts");
        GameState state = GameState.StartMatch(9u, new Player { UserName = "Ada", civilization = Civilization.Viking },
            new Player { UserName = "Bot", IsAI = true, civilization = Civilization.Maya });
        Island island = state.IslandOf(state.LocalPlayer);

        Step("Ada builds a University and a Casino");
        island.Build(GameData.Types.typesByName[BuildingTypeName.University], 2, 3);
        Building casino = island.Build(GameData.Types.typesByName[BuildingTypeName.Casino], 4, 3);
        Console.WriteLine("casino shows: " + casino.visual.name + "; gold " + island.statistics.Storage.stored.gold);

        Step("the build menu");
        BuildInterface build = BuildInterface.Create(new BuildData(island, state));
        foreach (ButtonIcon b in build.buttons) Console.WriteLine($"  {b.type.name}: {(b.unlocked ? "unlocked" : "locked")}");

        Step("Ada selects the casino and clicks the wheel button");
        build.Select(casino);
        // The cast throws InvalidCastException if, with the casino selected, the research button
        // is not a ButtonIcon.
        ButtonIcon wheelButton = (ButtonIcon)build.researchButton;
        Console.WriteLine($"button: icon '{wheelButton.Icon.texture.width}px disc', tool-tip '{wheelButton.GetComponent<HasToolTip>().text}'");
        wheelButton.Click();
        UiWindow wheel = Ui.Windows.Last();
        Print(wheel);

        Step("Ada spins");
        wheel.Body.Find<UiButton>("Spin")!.Click();
        Print(wheel);
        Console.WriteLine("gold " + island.statistics.Storage.stored.gold);

        Step("the next turn's disasters phase");
        bool over = false;
        // The callback only sets over, so printing it before and after the wheel window closes
        // shows when the disasters phase has run.
        state.NextTurn(() => over = true);
        Print(wheel);
        Console.WriteLine("disasters run yet: " + over);

        Step("Ada closes the result window");
        wheel.Close();
        Console.WriteLine("disasters run: " + over);
        foreach (Island i in state.Islands) Console.WriteLine($"  {i.Owner.UserName}: {i.statistics.Storage.stored}");
        build.Deselect();
        Console.WriteLine($"research button back: tool-tip '{wheelButton.GetComponent<HasToolTip>().text}'");
        state.EndMatch();
    }

    // What the loader and the game do before a match; the plug-in is loaded once per process.
    public static Plugin Plugin { get; private set; }

    public static void Boot()
    {
        // Lets Boot be called more than once: after the first call Plugin is set and the rest is
        // skipped.
        if (Plugin != null) return;
        PluginLoader.Load<ModCorePlugin>();
        Plugin = PluginLoader.Load<Plugin>();
        GameData.Load();
        // RunFrame lists its behaviours when it starts, so a behaviour added during the first
        // frame's Update calls gets its first Update only in the second frame.
        Engine.RunFrame();
        Engine.RunFrame();
    }

    public static UiWindow OpenSettings()
    {
        // First throws InvalidOperationException when no block on the PlayOnline page has this Id.
        SettingsBlock block = Ui.Blocks(SettingsPage.PlayOnline).First(b => b.Id == "org.melsanex.dicekingdoms.casino.lobby");
        block.Widgets.OfType<UiButton>().First().Click();
        return Ui.Windows.Last();
    }

    public static void Print(UiWindow window)
    {
        Console.WriteLine($"  [{window.Title}]");
        // Widgets with an empty label are skipped, and Name[2..] drops the first two letters of
        // the type name, so UiButton prints as Button.
        foreach (UiWidget w in window.Body.Widgets.Where(w => w.Label != ""))
            Console.WriteLine($"    {w.GetType().Name[2..]}: {w.Label}{(w.IsInteractable ? "" : " (greyed)")}");
    }

    private static void Step(string what) => Console.WriteLine("\n== " + what);
}
