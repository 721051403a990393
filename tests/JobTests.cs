using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Network;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelsaNex.ModCore.Tools;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using UnityEngine;
using Xunit;

namespace MelsaNex.Casino.Tests;

// One test a job, each through the plug-in as the example loads it.
public class JobTests
{
    [Fact]
    public void Load_installs_every_part_and_the_mod_switch_turns_the_plugin_off_and_on()
    {
        Play.Match();
        // The load line in the shared log must count ten patches attached and none failed.
        Assert.Contains("org.melsanex.dicekingdoms.casino: 10 patched, 0 failed", Play.Log.ToString());
        WheelWindow.Open();
        // The window is already open, so the switch must disable and re-enable its Spin button in
        // place.
        Play.Switch.Value = false;
        Assert.False(Plugin.On);
        Assert.False(Play.Window.Body.Find<UiButton>("Spin")!.IsInteractable);
        Play.Switch.Value = true;
        Assert.True(Plugin.On && Play.Window.Body.Find<UiButton>("Spin")!.IsInteractable);
    }

    [Fact]
    public void Lobby_rules_stand_under_the_Casino_heading_and_the_game_reads_them()
    {
        Play.Lobby();
        var group = ModCore.ModCore.Lobby.Groups.Get("casino", "", 0);
        Assert.Equal("Casino", group.Title);
        Assert.Equal(new[] { "casino.on", "casino.jackpot", "casino.win", "casino.bad", "casino.catastrophe", "casino.stake",
            "casino.cooldown", "casino.winGold", "casino.winEach" }, group.Rules.Select(r => r.Id));
        // The test expects a write of 99 to be accepted yet read back as 10 in Casino.Stake.
        Assert.True(Casino.Numbers[4].Rule.TrySet(99));
        Assert.Equal(10, Casino.Stake);
    }

    [Fact]
    public void Settings_window_edits_the_rules_and_shows_their_state()
    {
        Play.Lobby();
        UiWindow w = Example.OpenSettings();
        UiText status = (UiText)w.Body.Widgets[3];
        Assert.Equal("You are the host: the rules can be changed.", status.Value);
        Assert.NotNull(w.Body.Find<UiText>("Jackpot 5% · Win 15% · Bad luck 30% · Catastrophe 5%"));
        var preview = w.Body.Widgets.OfType<UiImage>().Single();
        Assert.Equal(256, preview.Texture!.width);
        // The preview holds one child under its root's first child for each wheel face that is not
        // Nothing.
        Assert.Equal(Wheel.Faces.Count(f => f != Wheel.Outcome.Nothing), preview.Root.GetChild(0).childCount);

        // Find gives the first "+" in the body, taken here as the jackpot's; one press moves it
        // from 5 to 10 percent.
        w.Body.Find<UiButton>("+")!.Click();
        Assert.Equal(10, Casino.JackpotPercent);
        Assert.NotNull(w.Body.Find<UiText>("Jackpot 10% · Win 15% · Bad luck 30% · Catastrophe 5%"));
        w.Body.Find<UiButton>("All default")!.Click();
        Assert.Equal(5, Casino.JackpotPercent);

        w.Body.Find<UiToggle>("Casino")!.Click();
        Assert.StartsWith("The Casino rule is off.", status.Value);
        // The status follows the host flag with no click.
        ModCore.ModCore.Lobby.IsHost = false;
        Assert.Equal("The Casino rule is off. Read only.", status.Value);
        w.Body.Find<UiToggle>("Casino")!.Click();
        Assert.False(Casino.Rule.Live);

        // A language change puts a new block on the page.
        var block = Ui.Blocks(SettingsPage.PlayOnline).Single();
        // Switching away and back leaves the text English but must still rebuild the block, so the
        // test compares identity rather than text.
        ModCore.ModCore.Texts.Language = "de";
        ModCore.ModCore.Texts.Language = "en";
        Assert.NotSame(block, Ui.Blocks(SettingsPage.PlayOnline).Single());
    }

    [Fact]
    public void Casino_type_is_added_once_to_every_list_with_its_index_pool_factor_and_one_per_island()
    {
        var (_, island, _) = Play.Match();
        var before = GameData.Types;
        GameData.Load();
        foreach (var types in new[] { before, GameData.Types })
        {
            Assert.Single(types.Types, t => t.name == BuildingTypeName.Casino);
            Assert.Same(CasinoType.Type, types.Types[6]);
        }
        Assert.All(Resources.FindObjectsOfTypeAll<BuildingSerialization>(), s => Assert.Equal(6, s.indexes[CasinoType.Type]));
        // A pool is the bulk factor, at least 1, times four, so 4 means the casino counts with a
        // factor of 1.
        Assert.All(Resources.FindObjectsOfTypeAll<PoolingBuffering>(), p => Assert.Equal(4, p.pools[CasinoType.Type]));
        // This island already has its casino, and Build returns null when the build check refuses,
        // before any cost is taken.
        Assert.Null(island.Build(CasinoType.Type, 6, 6));
    }

    [Fact]
    public void Build_menu_shows_the_casino_while_the_rule_is_on_and_a_University_unlocks_it()
    {
        var (state, island, _) = Play.Match(build: false);
        var build = BuildInterface.Create(new BuildData(island, state));
        var button = build.buttons.Last();
        Assert.Equal(BuildingTypeName.Casino, button.type.name);
        Assert.False(button.unlocked);
        Assert.False(new BuildData(island, state).CanBuildType(CasinoType.Type));

        island.Build(Play.Type(BuildingTypeName.University), 2, 3);
        // Buttons read Unlocked only on refresh, so the University shows on the button only after
        // RefreshButtons.
        build.RefreshButtons();
        Assert.True(button.unlocked);
        Assert.True(new BuildData(island, state).CanBuildType(CasinoType.Type));

        Play.Switch.Value = false;
        // With the switch off the casino leaves the menu once the buttons are rebuilt.
        build.InitBuildingButtons();
        Assert.DoesNotContain(build.buttons, b => b.type.name == BuildingTypeName.Casino);
        Assert.False(new BuildData(island, state).CanBuildType(CasinoType.Type));
    }

    [Fact]
    public void Look_dresses_a_copy_of_each_market_as_a_casino()
    {
        Play.Match();
        foreach (var style in new[] { "europe", "middle-east", "viking", "ancient", "maya" })
            Assert.Contains($"casino look '{style}' made from 'market-{style}'", Play.Log.ToString());
        var market = GameData.Skins.markets[(int)Civilization.Viking];
        var look = new PlayerSkins(Civilization.Viking, GameData.Skins).GetBuildingVisualPrefab(CasinoType.Type);
        Assert.NotSame(market, look);
        // With true the inactive Extras branch is walked too, giving one name per part in
        // hierarchy order: roof and walls under LOD0, then the awning.
        var meshes = look.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name).ToArray();
        Assert.Equal(new[] { "casino-viking#viking/0/2", "casino-viking", "custom-empty" }, meshes);
        Assert.Equal("org.melsanex.dicekingdoms.casino casino-viking red", look.icons[0].name);
        Assert.Equal(6, TextSprites.Get("org.melsanex.dicekingdoms.casino casino-viking Text").Count);
    }

    [Fact]
    public void Selecting_a_casino_swaps_the_research_button_for_the_wheel_button()
    {
        var (state, island, casino) = Play.Match();
        var build = BuildInterface.Create(new BuildData(island, state));
        var button = (ButtonIcon)build.researchButton;
        var research = button.Icon;
        var tip = button.GetComponent<HasToolTip>();
        build.Select(casino);
        Assert.Equal(96, button.Icon.texture.width);
        Assert.Equal("Wheel of fortune", tip.text.ToString());

        // ButtonIcon.Click selects the button before calling onClick, so the null selection
        // afterwards shows the wheel's handler clears it.
        button.Click();
        Assert.Equal("Wheel of fortune", Play.Window.Title);
        Assert.Null(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
        tip.text = null;
        ModCore.ModCore.Texts.Language = "de";
        ModCore.ModCore.Texts.Language = "en";
        Assert.Equal("Wheel of fortune", tip.text.ToString());

        build.Deselect();
        Assert.Same(research, button.Icon);
    }

    [Fact]
    public void Spin_pays_the_stake_and_waits_for_the_next_disasters_phase()
    {
        var (state, island, _) = Play.Match();
        Assert.True(Play.Spin(island));
        Assert.Equal(3, Play.Gold(island));
        // No face is drawn and no turn recorded before the phase, hence the two -1s; 4 is turn 1
        // plus the three rest turns the wheel window names.
        Assert.Equal((true, 4, -1, -1), Wheel.StateFor(island));
    }

    [Fact]
    public void Wheel_turns_in_the_next_phase_brings_its_face_and_holds_the_phase_until_the_window_closes()
    {
        // Read by reflection to see what the held phase will run.
        var heldList = typeof(Wheel).GetField("_heldList", BindingFlags.NonPublic | BindingFlags.Static)!;
        var seen = new HashSet<Wheel.Outcome>();
        // Seeds are tried until all seven outcomes have come up; the loop stops at seed 399 and
        // the last assert then fails if any is missing.
        for (uint seed = 1; seen.Count < 7 && seed < 400; seed++)
        {
            var (state, island, _) = Play.Match(seed);
            Player ada = state.Players[0], bot = state.Players[1];
            Play.Spin(island);
            int phases = 0;
            // The counter rises only when the disasters phase reports done, so the 0 below shows
            // the wheel holding the phase.
            state.NextTurn(() => phases++);
            var (_, _, face, turn) = Wheel.StateFor(island);
            var outcome = Wheel.Faces[face];
            seen.Add(outcome);
            Assert.Equal(2, turn);
            Assert.StartsWith($"The wheel stopped on face {face}:", Play.Window.Body.Widgets.OfType<UiText>().First().Value);
            Assert.True(Wheel.Holding);
            Assert.Equal(0, phases);

            var held = (Il2CppReferenceArray<DisasterOccurrence>)heldList.GetValue(null)!;
            var d = state.DisastersPhase.disasters;
            var brings = outcome switch
            {
                Wheel.Outcome.Jackpot => new[] { (d.tsunami, ada, bot) },
                Wheel.Outcome.Robbers => new[] { (d.robbers, bot, ada) },
                Wheel.Outcome.Fire => new[] { (d.fire, ada, ada) },
                Wheel.Outcome.Catastrophe => new[] { (d.tsunami, ada, ada), (d.meteorite, ada, ada) },
                _ => new (Disaster, Player, Player)[0],
            };
            // RandomOccurrences reads only the seed NextTurn already moved on and the player list,
            // so a second call gives the game's same occurrences; the wheel's own come after them
            // in the held list.
            int game = state.DisastersPhase.RandomOccurrences().Length;
            Assert.Equal(brings, held.Skip(game).Select(o => (o.disaster, o.source, o.target)));
            int gold = Play.Gold(island);
            // Gold and Each pay at once, to 9 and 4 from the 3 left after the stake; every other
            // face leaves 3.
            Assert.Equal(outcome == Wheel.Outcome.Gold ? 9 : outcome == Wheel.Outcome.Each ? 4 : 3, gold);

            Play.Window.Close();
            Wheel.Release();
            Assert.Equal(1, phases);
            Assert.False(Wheel.Holding);
        }
        Assert.Equal(7, seen.Count);
    }

    [Fact]
    public void Wheel_window_shows_the_disc_the_card_the_shares_the_stake_and_the_spin()
    {
        var (_, island, _) = Play.Match();
        WheelWindow.Open();
        UiContainer body = Play.Window.Body;
        var disc = body.Widgets.OfType<UiImage>().Single();
        Assert.Equal(256, disc.Texture!.width);
        Assert.Equal(11, disc.Root.GetChild(0).childCount);
        foreach (var text in new[] { "No spin is waiting.", "Jackpot 5%", "Win 15%", "Bad luck 30%", "Catastrophe 5%", "Nothing 45%",
            "A spin costs 3 gold; then the wheel rests 3 turns." })
            Assert.NotNull(body.Find<UiText>(text));

        body.Find<UiButton>("Spin")!.Click();
        Assert.NotNull(body.Find<UiText>("A spin is waiting for the next disasters phase."));
        Assert.NotNull(body.Find<UiText>("Next spin from turn 4."));
        body.Find<UiButton>("Spin")!.Click();
        Assert.NotNull(body.Find<UiText>("A spin is already waiting."));
    }
}
