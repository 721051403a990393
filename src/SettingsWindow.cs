/*
 * Builds the settings-page button that opens and closes a draggable window for editing the casino
 * rule and its numeric lobby values. Install subscribes Refresh to rule, lobby and match events.
 * Refresh returns at once while no window is open. Open builds the controls and fills the shared
 * Refreshers and EditButtons lists, and the window's close handler empties them again. Edits go
 * through TrySet on a rule, and Refresh re-reads the live values, so the display follows the rules
 * rather than the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

using MelsaNex.ModCore;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;

namespace MelsaNex.Casino;

/// <summary>The settings-page entry plus the in-game config window: the rule toggle, its description line, a
/// number stepper for each lobby value and a preview of the wheel. Both read/write the host's rules, so pre-match
/// the fields edit the real contract; otherwise they reflect it, read-only.</summary>
internal static class SettingsWindow
{
    /// <summary>
    /// Colour for a stepper value that differs from its rule's default; Normal is used when it
    /// equals the default.
    /// </summary>
    private static readonly Color Changed = new(1f, .82f, .45f);
    private static readonly Color Normal = new(.97f, .94f, .89f);
    /// <summary>
    /// Both lists are filled only while a window is built and are cleared when it closes, so they
    /// only hold the current window's controls.
    /// </summary>
    private static readonly List<Action> Refreshers = [];
    private static readonly List<UiButton> EditButtons = [];

    private static UiScope? _ui;
    private static UiWindow? _win;
    private static UiImage? _wheel;
    private static UiToggle? _on;
    private static UiText? _status, _sum;
    private static Texture2D? _texture;
    private static Wheel.Outcome[]? _drawn;

    internal static void Install(UiScope ui)
    {
        _ui = ui;
        // Subscribed once per Install; the rule parameter is ignored, because Refresh redraws
        // everything.
        foreach ((LobbyRule<int> rule, _) in Casino.Numbers) rule.Changed += _ => Refresh();
        Casino.Rule.Changed += _ => Refresh();
        ModCore.ModCore.Lobby.Changed += Refresh;
        ModCore.ModCore.Match.Started += Refresh;
        ModCore.ModCore.Match.Ended += Refresh;

        // The spec is a lambda, so the title and button text are fetched again whenever Tx
        // rebuilds the block.
        _ = Tx.Block(ui, () => new SettingsBlockSpec
        {
            Id = "org.melsanex.dicekingdoms.casino.lobby",
            Page = SettingsPage.PlayOnline,
            Title = Tx.T("settings.block"),
            Order = 40,
            Build = block => block.AddButton(Tx.T("settings.title"), Tx.T("settings.open"), Toggle),
        });
    }

    internal static void Toggle()
    {
        // Closing runs the OnClose handler, which sets _win back to null, so the next call opens a
        // fresh window.
        if (_win is not null)
        {
            _win.Close();
            return;
        }
        Open();
    }

    private static void Open()
    {
        // Reset on every open; Refresh passes it by ref to WheelArt.Draw together with _texture.
        _drawn = null;
        _win = _ui?.Custom.Window(w =>
        {
            _ = w.Title(Tx.T("settings.title")).Size(560, 780).Position(100, 40).Draggable().Closable();
            w.OnClose(() =>
            {
                // Dropping the old controls makes Refresh skip work until the next Open and stops
                // stale closures from running.
                _win = null; _wheel = null; _on = null; _sum = null; _status = null;
                Refreshers.Clear(); EditButtons.Clear();
            });
            w.Body.Spacing(4);

            _on = w.Body.Toggle(Casino.Rule.Title, Casino.Rule.Live, v =>
            {
                bool set = Casino.Rule.TrySet(v);
                // Refresh puts the toggle back to the live value if TrySet refused the change; the
                // reason goes after it, as Refresh rewrites the status line.
                Refresh();
                if (!set && _status is not null) _status.Value = Tx.T("settings.hostOnly");
            });
            string? note = Casino.Rule.Description;
            if (!string.IsNullOrEmpty(note)) _ = w.Body.Paragraph(note!);
            w.Body.Separator(1);

            _status = w.Body.Paragraph("");
            _wheel = w.Body.Image(null);
            // The wheel image only gets a preferred height of 200 when a LayoutElement is present.
            LayoutElement? box = _wheel?.Root?.GetComponent<LayoutElement>();
            if (box != null) box.preferredHeight = 200;
            _sum = w.Body.Paragraph("");
            w.Body.Separator(1);

            foreach ((LobbyRule<int> rule, string unit) in Casino.Numbers)
                Stepper(w.Body, rule, unit);
            w.Body.Separator(1);
            var all = w.Body.Button(Tx.T("settings.allDefault"), () =>
            {
                foreach ((LobbyRule<int> rule, _) in Casino.Numbers) rule.TrySet(rule.Default);
            });
            // Added to EditButtons so Refresh disables it along with the steppers when the rule is
            // not editable.
            if (all is not null) EditButtons.Add(all);
        });
        // Fills the empty status, sum, wheel and stepper values straight after the build.
        Refresh();
    }

    private static void Stepper(UiContainer c, LobbyRule<int> rule, string unit)
    {
        UiText? value = null;
        UiButton? plus = null;
        UiContainer? row = c.Row(r =>
        {
            r.Spacing(4);
            _ = r.Text(rule.Title)?.FillWidth();
            var minus = r.Button("-", () => Step(rule, -rule.Step))?.FixedW(36);
            value = r.Text("")?.FixedW(70);
            plus = r.Button("+", () => Step(rule, rule.Step))?.FixedW(36);
            var reset = r.Button(Tx.T("settings.default"), () => rule.TrySet(rule.Default))?.FixedW(90);
            foreach (UiButton? b in new[] { minus, plus, reset })
                if (b is not null) EditButtons.Add(b);
        });
        _ = row?.Height(32);
        // The closure captures this row's value text and plus button, so each stepper refreshes
        // itself.
        Refreshers.Add(() =>
        {
            if (value is null) return;
            value.Value = rule.Live.ToString(CultureInfo.InvariantCulture) + unit;
            value.Color(rule.Live == rule.Default ? Normal : Changed);
            // For example, with a chance sum of 95 and a step of 10, 105 exceeds 100, so plus is
            // greyed out.
            if (plus is not null && Casino.IsChance(rule) && Casino.ChanceSum + rule.Step > 100) plus.Interactable(false);
        });
    }

    private static void Step(LobbyRule<int> rule, int delta)
    {
        int value = Math.Clamp(rule.Live + delta, rule.Min, rule.Max);
        if (delta > 0 && Casino.IsChance(rule))
        {
            // Stepping up stops at the point every mark lands on (a multiple of the steps) at or under 100.
            int max = 100 - (Casino.ChanceSum - rule.Live);
            if (value > max) value = Math.Max(rule.Live, max - max % Math.Max(1, rule.Step));
            // No room to grow: show the "full" note and skip TrySet.
            if (value == rule.Live)
            {
                if (_status is not null) _status.Value = Tx.T("settings.full");
                return;
            }
        }
        if (!rule.TrySet(value) && _status is not null) _status.Value = Tx.T("settings.hostOnly");
    }

    private static void Refresh()
    {
        if (_win is null) return;
        bool editable = Casino.Rule.Editable;
        _ = _on?.Set(Casino.Rule.Live).Interactable(editable);
        // Buttons get the shared editable state first, so a refresher can then disable a single
        // plus button.
        foreach (UiButton button in EditButtons) _ = button?.Interactable(editable);
        foreach (Action refresher in Refreshers) refresher();
        if (_status is not null)
            _status.Value = (Casino.Rule.Live ? "" : Tx.T("settings.ruleOff") + " ")
                + (editable ? Tx.T("settings.host") : Tx.T("settings.readonly"))
                + (Casino.ChanceSum > 100 ? " " + Tx.T("settings.over", Casino.ChanceSum) : "");

        WheelArt.Draw(_wheel, ref _texture, ref _drawn, name => _ui?.Custom.Theme.Icon(name), 13);
        if (_sum is not null) _sum.Value = Tx.T("settings.sum",
            Wheel.Percent(Wheel.Outcome.Jackpot), Wheel.Percent(Wheel.Outcome.Gold, Wheel.Outcome.Each),
            Wheel.Percent(Wheel.Outcome.Robbers, Wheel.Outcome.Fire),
            Wheel.Percent(Wheel.Outcome.Catastrophe));
    }
}
