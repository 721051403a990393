/*
 * Tests the casino rules end to end through the Play, Casino and Wheel helpers. They check how the
 * wheel's 20 faces follow the chance settings, when a spin is refused, how the settings window
 * reacts to totals over 100%, how the casino look is chosen from the market visual, and when
 * deferred work runs. Each test first calls Play.Lobby or Play.Match to set up fresh state.
 */
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.UiKit.Custom;
using UnityEngine;
using Xunit;

namespace MelsaNex.Casino.Tests;

// The rules the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Sends the spin action for the building id and reports whether it was accepted.
    /// </summary>
    private static bool Send(int id) => ModCore.ModCore.BuildActions.Send(Wheel.SpinAction, id);

    [Fact]
    public void Faces_spread_each_chance_over_the_20_and_the_most_common_gives_up_faces_bad_luck_first()
    {
        Play.Lobby();
        Wheel.Outcome[] faces = Wheel.Faces;
        // Reading Faces twice returns the same array while no rule has changed.
        Assert.Same(faces, Wheel.Faces);
        // With the default rules, the 20 faces fall into outcomes 0 to 6 as 9, 2, 1, 3, 3, 1 and
        // 1.
        Assert.Equal(new[] { 9, 2, 1, 3, 3, 1, 1 }, Enumerable.Range(0, 7).Select(o => faces.Count(f => (int)f == o)));

        // These settings ask for 5 + 12 + 12 = 29 faces, 9 more than the 20 there are.
        Casino.Numbers[0].Rule.TrySet(25);
        Casino.Numbers[1].Rule.TrySet(60);
        Casino.Numbers[2].Rule.TrySet(60);
        Casino.Numbers[3].Rule.TrySet(0);
        // 5 + 12 + 12 faces: bad luck and win take turns giving one up, bad luck first.
        Assert.Equal((25, 40, 35, 0), (Wheel.Percent(Wheel.Outcome.Jackpot), Wheel.Percent(Wheel.Outcome.Gold, Wheel.Outcome.Each),
            Wheel.Percent(Wheel.Outcome.Robbers, Wheel.Outcome.Fire), Wheel.Percent(Wheel.Outcome.Nothing)));
        // Of win's 8 faces, Each keeps 3; of bad luck's 7, Robbers keeps 4.
        Assert.Equal((3, 4), (Wheel.Faces.Count(f => f == Wheel.Outcome.Each), Wheel.Faces.Count(f => f == Wheel.Outcome.Robbers)));
    }

    [Fact]
    public void Spin_is_refused_for_no_casino_the_rule_off_short_gold_a_waiting_or_resting_wheel_and_an_AI_island()
    {
        var (state, island, _) = Play.Match();
        int id = CasinoType.Find(island.grid);
        // id + 1 is not the casino, so the spin is refused.
        Assert.False(Send(id + 1));
        Play.Switch.Value = false;
        Assert.False(Send(id));
        Play.Switch.Value = true;
        // Two gold is too little; ten is enough.
        island.statistics.Storage.stored.gold = 2;
        Assert.False(Send(id));
        island.statistics.Storage.stored.gold = 10;
        Assert.True(Send(id));
        // A second spin in the same turn is refused.
        Assert.False(Send(id));
        state.NextTurn();
        Play.Window.Close();
        // One turn later, with the window closed, the wheel still refuses.
        Assert.False(Send(id));
        state.NextTurn();
        state.NextTurn();
        // Two more turns pass before a spin is accepted again.
        Assert.True(Send(id));

        (state, island, _) = Play.Match();
        // An AI-owned island is refused even through Play.Spin.
        island.Owner.IsAI = true;
        Assert.False(Play.Spin(island));
    }

    [Fact]
    public void Settings_grey_out_a_step_past_100_and_say_full_at_the_top()
    {
        Play.Lobby();
        UiWindow w = Example.OpenSettings();
        Casino.Numbers[1].Rule.TrySet(60);
        // At 60, one more step would pass 100%, so "+" is greyed out.
        Assert.False(w.Body.Find<UiButton>("+")!.IsInteractable);
        Casino.Numbers[1].Rule.TrySet(0);
        Casino.Numbers[0].Rule.TrySet(30);
        w.Body.Find<UiButton>("+")!.Click();
        // The click leaves the jackpot at 30.
        Assert.Equal(30, Casino.JackpotPercent);
        Assert.Equal("Full: the chances add up to 100% at most.", ((UiText)w.Body.Widgets[3]).Value);
        Casino.Numbers[1].Rule.TrySet(60);
        // Raising the total past 100% replaces the full note with the total.
        Assert.EndsWith("The chances add up to 125%, over 100%.", ((UiText)w.Body.Widgets[3]).Value);
    }

    [Fact]
    public void Look_takes_its_style_from_the_market_and_puts_the_model_in_the_paper_slot()
    {
        Play.Match();
        // Builds a market visual with one child mesh and its materials, then returns the mesh name
        // the casino look takes from it.
        static string Look(string part, string mesh, params string[] materials)
        {
            var market = new GameObject("test market").AddComponent<BuildingVisual>();
            var go = new GameObject(part + "-mesh_LOD0");
            go.transform.SetParent(market.transform);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
            go.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(m => new Material(m)).ToArray();
            var registry = new GameObject("test skins").AddComponent<SkinRegistry>();
            registry.markets.Add(market);
            var look = new PlayerSkins(Civilization.Europe, registry).GetBuildingVisualPrefab(CasinoType.Type);
            return look.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.name;
        }
        Assert.Equal("casino-japan", Look("roof-viking", "custom-jp-roof", "Wood"));
        Assert.Equal("casino-reskin", Look("roof-europe", "custom-roof", "Wood"));
        Assert.Equal("casino-viking", Look("roof-viking", "custom-roof", "Wood"));
        Assert.Equal("casino-europe", Look("roof", "roof", "Wood"));
        // With the paper materials present, the Maya model goes into the paper slot.
        Assert.Equal("casino-maya#maya/1/3", Look("roof-maya", "roof", "Wood", "Colored-Paper", "Colored-Paper 2"));
    }

    [Fact]
    public void Later_runs_work_on_a_later_frame_and_what_that_work_queues_one_frame_after()
    {
        Play.Lobby();
        var ran = new List<string>();
        Later.Run(() => { ran.Add("first"); Later.Run(() => ran.Add("second")); });
        Assert.Empty(ran);
        // Work queued with Later.Run waits for a frame; work queued from inside it waits one frame
        // more.
        Engine.RunFrame();
        Assert.Equal(new[] { "first" }, ran);
        Engine.RunFrame();
        Assert.Equal(new[] { "first", "second" }, ran);
    }
}
