// Stand-in for the mod framework: its static entry point, with the lobby, mod switches, building
// limits, civilizations, texts, build actions, match and players. The framework cannot be had
// here; this keeps only the members that the plug-in calls, in plain code. Nothing goes over a
// network: this machine is the whole lobby.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiceKingdoms.Game;
using MelsaNex.ModCore.BuildMenu;

namespace MelsaNex.ModCore
{
    public static class ModCore
    {
        // Set by ModCorePlugin.Load, which the host runs before any plug-in that uses the framework.
        internal static ManualLogSource Log;
        internal static Tools.Patcher Patcher;

        public static class Lobby
        {
            private static bool _isHost = true;

            // Each rule's way to fix its value, called when a match starts.
            internal static readonly List<Action> Fixes = new List<Action>();

            public static event Action Changed;

            // The host's side says whether this machine hosts the lobby; only the host edits rules.
            public static bool IsHost
            {
                get => _isHost;
                set { if (_isHost == value) return; _isHost = value; Changed?.Invoke(); }
            }

            internal static void RaiseChanged() => Changed?.Invoke();

            public static class Rules
            {
                public static LobbyRule<bool> Toggle(string id, string title, bool defaultValue, string description,
                    Func<bool> locked, bool shared)
                    => Add(new LobbyRule<bool>(id, title, description, defaultValue, false, true, true, locked, shared));

                public static LobbyRule<int> Number(string id, string title, int defaultValue, int min, int max, int step,
                    string description, Func<bool> locked, bool shared)
                    => Add(new LobbyRule<int>(id, title, description, defaultValue, min, max, step, locked, shared));

                private static LobbyRule<T> Add<T>(LobbyRule<T> rule)
                {
                    Fixes.Add(rule.Fix);
                    return rule;
                }
            }

            public static class Groups
            {
                private static readonly Dictionary<string, LobbyGroup> ById = new Dictionary<string, LobbyGroup>();

                // One group per id, so that plug-ins sharing a heading share its rules.
                public static LobbyGroup Get(string id, string title, int order)
                {
                    if (!ById.TryGetValue(id, out var group)) ById[id] = group = new LobbyGroup(id, title, order);
                    return group;
                }
            }
        }

        public static class Mods
        {
            // requiresRestart only labels the switch in the framework's own settings page, which
            // this stand-in lacks; the description goes with the config entry.
            public static ModSwitch Switch(ConfigFile config, bool defaultOn, bool requiresRestart, string description)
                => new ModSwitch(config.Bind("Mod", "Enabled", defaultOn, description));
        }

        public static class Buildings
        {
            private static readonly List<(BuildingTypeName Type, int Count, LobbyRule<bool> Rule)> Limits
                = new List<(BuildingTypeName, int, LobbyRule<bool>)>();

            public static void SuggestLimit(BuildingTypeName type, int count, LobbyRule<bool> rule)
            {
                // One postfix serves every limit, so it is installed with the first one.
                if (Limits.Count == 0)
                    Patcher.Patch(typeof(BuildData), "CanBuildType", typeof(Buildings), null, nameof(CanBuildPostfix));
                Limits.Add((type, count, rule));
            }

            // Only turns a yes into a no, so the game's own reasons to refuse stay.
            private static void CanBuildPostfix(BuildData __instance, BuildingType type, ref bool __result)
            {
                if (!__result) return;
                foreach (var limit in Limits)
                {
                    if (type.name != limit.Type || !limit.Rule.Value) continue;
                    int built = 0;
                    foreach (var building in __instance.Island.grid.Buildings)
                        if (building.type != null && building.type.name == limit.Type) built++;
                    if (built >= limit.Count) __result = false;
                }
            }
        }

        public static class Civilizations
        {
            private static readonly List<ModdedCivilization> Added = new List<ModdedCivilization>();
            private static bool _loaded;

            public static event Action GameDataLoaded;

            public static IReadOnlyList<ModdedCivilization> All => Added;

            // The game data can load again (a new session), so the action stays subscribed.
            public static void WhenGameDataLoaded(Action action)
            {
                GameDataLoaded += action;
                if (_loaded) action();
            }

            // The host's side adds modded civilizations; the game itself has none.
            public static void Add(int id, int skinsLike) => Added.Add(new ModdedCivilization(id, skinsLike));

            internal static void RaiseLoaded() { _loaded = true; GameDataLoaded?.Invoke(); }
        }

        public static class Texts
        {
            private static string _language = "en";

            public static event Action LanguageChanged;

            public static string Language
            {
                get => _language;
                set { if (_language == value) return; _language = value; LanguageChanged?.Invoke(); }
            }

            // Not inlined, so that the calling assembly is the plug-in's and not this one.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static TextSet Load(string file, Assembly? from)
            {
                var assembly = from ?? Assembly.GetCallingAssembly();
                var path = Path.Combine(Path.GetDirectoryName(assembly.Location), file);
                var texts = new Dictionary<string, Dictionary<string, string>>();
                // A plug-in without its texts still runs, with the keys shown instead.
                if (!File.Exists(path)) Log.LogWarning("texts not found: " + path);
                else texts = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
                return new TextSet(texts);
            }
        }

        public static class BuildActions
        {
            // The name labels the action in the framework's build menu, which is not part of this stand-in.
            private static readonly Dictionary<int, (string Name, BuildActionHandler Handler)> ById
                = new Dictionary<int, (string, BuildActionHandler)>();

            public static void Register(int id, string name, BuildActionHandler handler) => ById[id] = (name, handler);

            // The host's side: the local player uses the action on their own island.
            public static bool Send(int id, int argument)
            {
                var state = GameState.Current;
                if (state == null || !ById.TryGetValue(id, out var action)) return false;
                return action.Handler(new BuildData(state.IslandOf(state.LocalPlayer), state), argument);
            }
        }

        public static class Match
        {
            public static event Action Started;
            public static event Action Ended;

            public static bool Running { get; private set; }

            // The rules are fixed first, so that no handler of Started sees a value still moving.
            internal static void Start(GameState state)
            {
                foreach (var fix in Lobby.Fixes) fix();
                Running = true;
                Players.Fill(state);
                Started?.Invoke();
            }

            internal static void End()
            {
                Running = false;
                Players.InMatch.Clear();
                Ended?.Invoke();
            }
        }

        public static class Players
        {
            internal static readonly List<MatchPlayer> InMatch = new List<MatchPlayer>();

            public static IReadOnlyList<MatchPlayer> All => InMatch;

            internal static void Fill(GameState state)
            {
                InMatch.Clear();
                foreach (var player in state.Players)
                    InMatch.Add(new MatchPlayer(player, state.IslandOf(player), player == state.LocalPlayer));
            }
        }
    }
}
