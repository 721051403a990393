using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using MelsaNex.ModCore;
using MelsaNex.ModCore.Tools;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;

namespace MelsaNex.Casino;

/// <summary>The local player's wheel: the disc, the island's card, the share chips, the stake and the spin button.
/// A result from the disasters phase shows here too, and the phase's disasters wait until the window closes.</summary>
internal static class WheelWindow
{
    // The chips: a text key and the outcomes that count for it.
    private static readonly (string Key, Wheel.Outcome[] Kinds)[] Chips =
    [
        ("wheel.chip.jackpot", [Wheel.Outcome.Jackpot]),
        ("wheel.chip.win", [Wheel.Outcome.Gold, Wheel.Outcome.Each]),
        ("wheel.chip.bad", [Wheel.Outcome.Robbers, Wheel.Outcome.Fire]),
        ("wheel.chip.catastrophe", [Wheel.Outcome.Catastrophe]),
        ("wheel.chip.nothing", [Wheel.Outcome.Nothing]),
    ];

    private static readonly List<(UiText Text, string Key, Wheel.Outcome[] Kinds)> ChipTexts = [];

    private static UiScope? _ui;
    private static UiWindow? _win;
    private static UiImage? _wheel;
    private static UiText? _result, _card, _next, _last, _stake, _status;
    private static UiButton? _spin;
    private static Texture2D? _texture;
    private static Wheel.Outcome[]? _drawn;
    private static (int Face, Wheel.Outcome Outcome)? _shown;

    // The window needs no game hook: the wheel tells it of a result through LocalResult.
    internal static void Install(UiScope ui, Patcher patcher)
    {
        _ui = ui;
        Wheel.LocalResult += Show;
        // Every rule change raises Lobby.Changed too.
        ModCore.ModCore.Lobby.Changed += Refresh;
        ModCore.ModCore.Match.Started += Refresh;
        ModCore.ModCore.Match.Ended += Refresh;
    }

    internal static void Open()
    {
        if (_win is not null)
        {
            Refresh();
            return;
        }
        _drawn = null;
        _win = _ui?.Custom.Window(w =>
        {
            _ = w.Title(Tx.T("window.title")).Size(440, 660).Position(680, 40).Draggable().Closable();
            w.OnClose(() =>
            {
                _win = null; _wheel = null; _result = null; _card = null; _next = null; _last = null;
                _stake = null; _status = null; _spin = null; _shown = null;
                ChipTexts.Clear();
                // The phase's disasters were held for this window: they run once it closes.
                if (Wheel.Holding) Wheel.Release();
            });
            w.Body.Spacing(4);
            _wheel = w.Body.Image(null);
            LayoutElement? box = _wheel?.Root?.GetComponent<LayoutElement>();
            if (box != null) box.preferredHeight = 240;
            _result = w.Body.Paragraph("");
            w.Body.Separator(1);
            _card = w.Body.Paragraph("");
            _next = w.Body.Paragraph("");
            _last = w.Body.Paragraph("");
            w.Body.Separator(1);
            _ = w.Body.Row(r =>
            {
                r.Spacing(6);
                foreach ((string key, Wheel.Outcome[] kinds) in Chips)
                {
                    UiText? chip = r.Text("")?.Color(WheelArt.ColourOf(kinds[0]));
                    if (chip is not null) ChipTexts.Add((chip, key, kinds));
                }
            });
            _stake = w.Body.Paragraph("");
            _spin = w.Body.Button(Tx.T("wheel.spin"), Spin);
            _status = w.Body.Paragraph("");
        });
        Refresh();
    }

    internal static void Refresh()
    {
        if (_win is null) return;
        MatchPlayer? local = Local();
        var (pending, cooldownEnd, face, faceTurn) = Wheel.StateFor(local?.Island);
        WheelArt.Draw(_wheel, ref _texture, ref _drawn, name => _ui?.Custom.Theme.Icon(name), 18);
        var faces = Wheel.Faces;
        if (_result is not null) _result.Value = _shown is { } r
            ? Tx.T("wheel.result", r.Face, Tx.T("outcome." + r.Outcome)) + " " + Tx.T("what." + r.Outcome, Casino.WinGold, Casino.WinEach)
            : "";
        if (_card is not null) _card.Value = local is null ? Tx.T("wheel.noMatch") : pending ? Tx.T("wheel.pending") : Tx.T("wheel.ready");
        // A spin has been made when the next one has a turn.
        if (_next is not null) _next.Value = cooldownEnd > 0 ? Tx.T("wheel.next", cooldownEnd) : "";
        if (_last is not null) _last.Value = face >= 0 && face < faces.Length
            ? Tx.T("wheel.last", face, Tx.T("outcome." + faces[face]), faceTurn)
            : Tx.T("wheel.none");
        foreach ((UiText text, string key, Wheel.Outcome[] kinds) in ChipTexts) text.Value = Tx.T(key, Wheel.Percent(kinds));
        if (_stake is not null) _stake.Value = Tx.T("wheel.stake", Wheel.Stake, Wheel.Cooldown);
        _ = _spin?.Interactable(Casino.On && local is not null);
    }

    // The spin goes through the framework's build action, as every machine runs it.
    private static void Spin()
    {
        MatchPlayer? local = Local();
        int casino = CasinoType.Find(local?.Island?.grid);
        bool spun = ModCore.ModCore.BuildActions.Send(Wheel.SpinAction, casino);
        if (_status is not null) _status.Value = spun ? Tx.T("wheel.spun", Wheel.Stake) : Tx.T(Refusal(local, casino));
        Refresh();
    }

    // Why Wheel.Spin said no, told from what the window can see.
    private static string Refusal(MatchPlayer? local, int casino)
    {
        if (!Casino.On) return "wheel.ruleOff";
        if (casino < 0) return "wheel.noCasino";
        if (Wheel.StateFor(local?.Island).pending) return "wheel.waiting";
        int gold = local?.Island?.statistics?.Storage?.stored.gold ?? 0;
        return gold < Wheel.Stake ? "wheel.gold" : "wheel.cooling";
    }

    // The local player's face: the window opens on it and holds the phase until closed.
    private static void Show(int face, Wheel.Outcome outcome)
    {
        _shown = (face, outcome);
        Open();
        // With no window to close, nothing may stay held.
        if (_win is null) Wheel.Release();
    }

    private static MatchPlayer? Local()
    {
        foreach (MatchPlayer player in ModCore.ModCore.Players.All)
            if (player.IsLocal) return player;
        return null;
    }
}
