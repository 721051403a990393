// Stand-in for the mod framework: the small objects its calls hand back (mod switch, texts,
// modded civilization, match player) and the build action delegate. The framework cannot be had
// here; these keep only what the plug-in reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using DiceKingdoms.Game;

namespace MelsaNex.ModCore
{
    // A plug-in's on/off switch, kept in its config so that the user's choice lasts.
    public sealed class ModSwitch
    {
        private readonly ConfigEntry<bool> _entry;

        internal ModSwitch(ConfigEntry<bool> entry) => _entry = entry;

        public bool On { get => _entry.Value; set => _entry.Value = value; }

        // Runs at once so the plug-in starts in the right state, then on every change.
        public ModSwitch WhenOn(Action on, Action off)
        {
            void Apply() { if (On) on(); else off(); }
            Apply();
            _entry.SettingChanged += (_, _) => Apply();
            return this;
        }
    }

    // One plug-in's texts, by language and key.
    public sealed class TextSet
    {
        private readonly Dictionary<string, Dictionary<string, string>> _byLanguage;

        internal TextSet(Dictionary<string, Dictionary<string, string>> byLanguage) => _byLanguage = byLanguage;

        // English stands in for a text not yet translated.
        public string? Get(string key)
        {
            if (_byLanguage.TryGetValue(ModCore.Texts.Language, out var texts) && texts.TryGetValue(key, out var text)) return text;
            if (_byLanguage.TryGetValue("en", out texts) && texts.TryGetValue(key, out text)) return text;
            return null;
        }

        // The invariant culture, so that every machine formats numbers alike.
        public string? Get(string key, params object[] values)
        {
            var format = Get(key);
            return format == null ? null : string.Format(CultureInfo.InvariantCulture, format, values);
        }
    }

    // A civilization added by a mod: its own id, dressed in the skins of an existing one.
    public sealed class ModdedCivilization
    {
        internal ModdedCivilization(int id, int skinsLike) { Id = id; SkinsLike = skinsLike; }

        public int Id { get; }
        public int SkinsLike { get; }
    }

    // A player of the running match with their island, read once when the match starts.
    public sealed class MatchPlayer
    {
        internal MatchPlayer(Player game, Island island, bool isLocal) { Game = game; Island = island; IsLocal = isLocal; }

        public Player Game { get; }
        public Island Island { get; }
        public string Name => Game.UserName;
        public bool IsLocal { get; }
    }
}

namespace MelsaNex.ModCore.BuildMenu
{
    // Answers whether the action was taken on the island that the data names.
    public delegate bool BuildActionHandler(BuildData data, int argument);
}
