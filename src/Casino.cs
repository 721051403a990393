/*
 * Declares the Casino's lobby rules and exposes their values to the rest of the mod. Install must
 * run first: it creates every rule and puts each one under the "Casino" heading. Until then the
 * rule fields are null, and each property falls back to a fixed number. Numbers and IsChance let
 * the lobby treat the four spin chances, shown with a "%" unit, apart from the plain counts.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelsaNex.ModCore;
using MelsaNex.ModCore.Tools;
using DK = DiceKingdoms.Game;
using UI = DiceKingdoms.Interface;
using Type = System.Type;

namespace MelsaNex.Casino
{
    /// <summary>The Casino's lobby rules and the values the game reads from them.</summary>
    internal static class Casino
    {
        /// <summary>
        /// Null until Install runs; every reader below checks for null or uses ?. to cope with
        /// that.
        /// </summary>
        static LobbyRule<bool> _on;
        static LobbyRule<int> _jackpot, _win, _bad, _catastrophe, _stake, _cooldown, _winGold, _winEach;

        /// <summary>Every number the lobby gets asked about, with the unit to show next to it.</summary>
        internal static (LobbyRule<int> Rule, string Unit)[] Numbers => new (LobbyRule<int>, string)[]
        {
            (_jackpot, "%"), (_win, "%"), (_bad, "%"), (_catastrophe, "%"),
            (_stake, ""), (_cooldown, ""), (_winGold, ""), (_winEach, ""),
        };

        /// <summary>True for a rule that is one of the spin's chances.</summary>
        internal static bool IsChance(LobbyRule<int> rule)
            => ReferenceEquals(rule, _jackpot) || ReferenceEquals(rule, _win) || ReferenceEquals(rule, _bad) || ReferenceEquals(rule, _catastrophe);

        /// <summary>The rule that switches the Casino on.</summary>
        internal static LobbyRule<bool> Rule => _on;

        /// <summary>
        /// Adds the Live members of the four chance rules, counting a missing rule as 0, so before
        /// Install it is 0; with the defaults 5+15+30+5 it would be 55.
        /// </summary>
        internal static int ChanceSum => (_jackpot?.Live ?? 0) + (_win?.Live ?? 0) + (_bad?.Live ?? 0) + (_catastrophe?.Live ?? 0);

        /// <summary>
        /// Before Install this is false whatever the plugin's own switch says, because _on is still
        /// null.
        /// </summary>
        internal static bool On => Plugin.On && _on != null && _on.Value;
        /// <summary>
        /// Each fallback equals the first number passed to the matching Number call in Install, for
        /// example 5 for the jackpot, so the values read the same before and after Install.
        /// </summary>
        internal static int JackpotPercent => _jackpot?.Value ?? 5;
        internal static int WinPercent => _win?.Value ?? 15;
        internal static int BadPercent => _bad?.Value ?? 30;
        internal static int CatastrophePercent => _catastrophe?.Value ?? 5;
        internal static int Stake => _stake?.Value ?? 3;
        internal static int Cooldown => _cooldown?.Value ?? 3;
        internal static int WinGold => _winGold?.Value ?? 6;
        internal static int WinEach => _winEach?.Value ?? 1;

        /// <summary>
        /// Must run once before any property is read with rules expected; a second call would
        /// replace the fields with new rule objects.
        /// </summary>
        internal static void Install(Patcher patcher)
        {
            _on = ModCore.ModCore.Lobby.Rules.Toggle("casino.on", "Casino", false,
                "Adds the Casino, a building (needs a University) where you can spin a wheel of fortune once in a while: good and bad outcomes.",
                () => false, true);
            _jackpot = ModCore.ModCore.Lobby.Rules.Number("casino.jackpot", "Jackpot chance (%)", 5, 0, 30, 5, "Chance of a tsunami on every other player.", () => false, true);
            _win = ModCore.ModCore.Lobby.Rules.Number("casino.win", "Win chance (%)", 15, 0, 60, 5, "Chance of winning gold or some of each resource.", () => false, true);
            _bad = ModCore.ModCore.Lobby.Rules.Number("casino.bad", "Bad luck chance (%)", 30, 0, 60, 5, "Chance of robbers from another island or a fire on your island.", () => false, true);
            _catastrophe = ModCore.ModCore.Lobby.Rules.Number("casino.catastrophe", "Catastrophe chance (%)", 5, 0, 30, 5, "Chance of a tsunami and a meteorite on your own island.", () => false, true);
            _stake = ModCore.ModCore.Lobby.Rules.Number("casino.stake", "Stake (gold)", 3, 1, 10, 1, "Gold a spin costs.", () => false, true);
            _cooldown = ModCore.ModCore.Lobby.Rules.Number("casino.cooldown", "Turns between spins", 3, 1, 10, 1, "How many turns a player waits between two spins.", () => false, true);
            _winGold = ModCore.ModCore.Lobby.Rules.Number("casino.winGold", "Gold win", 6, 1, 30, 1, "Gold a gold win gives.", () => false, true);
            _winEach = ModCore.ModCore.Lobby.Rules.Number("casino.winEach", "Win of each resource", 1, 1, 5, 1, "How much of each resource the other win gives.", () => false, true);

            // The number 500 is passed to the group lookup as given.
            LobbyGroup casino = ModCore.ModCore.Lobby.Groups.Get("casino", "Casino", 500);
            foreach (ILobbyRule rule in new ILobbyRule[] { _on, _jackpot, _win, _bad, _catastrophe, _stake, _cooldown, _winGold, _winEach })
                Group(rule, casino);
        }

        /// <summary>
        /// Only bool and int rules can be grouped here; a rule of any other type is passed over
        /// without notice.
        /// </summary>
        static void Group(ILobbyRule rule, LobbyGroup heading)
        {
            if (rule is LobbyRule<bool> asBool) asBool.InGroup(heading);
            else if (rule is LobbyRule<int> asInt) asInt.InGroup(heading);
        }
    }
}
