// Stand-in for the game: a match with its players, islands, buildings and the turn's disasters
// phase. The game cannot be had here; these do its part in plain code. Methods that plug-ins
// patch are kept from inlining so that patches run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public class Player : Il2CppSystem.Object
    {
        public string UserName;
        public bool IsAI;
        public bool IsDefeated;
        public int team; // 0: no team
        public Civilization civilization;
    }

    public static class Team
    {
        public static bool Different(Player a, Player b) => a.team == 0 || a.team != b.team;
    }

    public class Storage
    {
        public ResourceAmount stored;
    }

    public class Statistics : Il2CppSystem.Object
    {
        public Storage Storage = new Storage();

        public void AddResource(ResourceAmount r) => Change(r, 1);
        public void RemoveResource(ResourceAmount r) => Change(r, -1);

        private void Change(ResourceAmount r, int sign)
        {
            ref var s = ref Storage.stored;
            s.food = Math.Max(0, s.food + sign * r.food);
            s.wood = Math.Max(0, s.wood + sign * r.wood);
            s.stone = Math.Max(0, s.stone + sign * r.stone);
            s.gold = Math.Max(0, s.gold + sign * r.gold);
            s.hammer = Math.Max(0, s.hammer + sign * r.hammer);
            s.military = Math.Max(0, s.military + sign * r.military);
        }

        internal bool Has(ResourceAmount r)
        {
            var s = Storage.stored;
            return s.food >= r.food && s.wood >= r.wood && s.stone >= r.stone && s.gold >= r.gold
                && s.hammer >= r.hammer && s.military >= r.military;
        }
    }

    public class IslandGrid : Il2CppSystem.Object
    {
        public List<Building> Buildings = new List<Building>();
    }

    public class Building : MonoBehaviour
    {
        public BuildingType type;
        public BuildingVisual visual;

        public struct Id
        {
            public int value;
            // One building stands on a grid cell, so the cell names it.
            public static Id OfPosition(Vector3 position)
                => new Id { value = Mathf.RoundToInt(position.x) * 1000 + Mathf.RoundToInt(position.z) };
        }
    }

    public class Island : Il2CppSystem.Object
    {
        public Player Owner;
        public IslandGrid grid = new IslandGrid();
        public Statistics statistics = new Statistics();
        public PlayerSkins skins;
        public GameObject root;

        // Places a building on a free cell when the game's rules allow it, and shows its model.
        public Building Build(BuildingType type, int x, int z)
        {
            var data = new BuildData(this, GameState.Current);
            if (!data.CanBuildType(type)) return null;
            statistics.RemoveResource(type.cost);
            var go = new GameObject(type.name.ToString());
            go.transform.localPosition = new Vector3(x, 0, z);
            go.transform.SetParent(root.transform, false);
            var building = go.AddComponent<Building>();
            building.type = type;
            grid.Buildings.Add(building);
            var prefab = skins.GetBuildingVisualPrefab(type);
            if (prefab != null)
            {
                building.visual = UnityEngine.Object.Instantiate(prefab);
                building.visual.transform.SetParent(go.transform, false);
            }
            GameState.Log.LogInfo($"{Owner.UserName} built a {type.name} at ({x}, {z})"
                + (prefab != null ? $" showing '{prefab.gameObject.name}'" : ""));
            return building;
        }
    }

    public class BuildData : Il2CppSystem.Object
    {
        public Island Island;
        public GameState GameState;

        public BuildData(Island island, GameState state) { Island = island; GameState = state; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Unlocked(BuildingType type) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBuildType(BuildingType type) => Unlocked(type) && Island.statistics.Has(type.cost);
    }

    public class GameState : Il2CppSystem.Object
    {
        public static readonly ManualLogSource Log = new ManualLogSource("Game");
        public static GameState Current { get; private set; }

        public int TurnCounter;
        public List<Player> Players = new List<Player>();
        public List<Island> Islands = new List<Island>();
        public Player LocalPlayer;
        public DisastersPhase DisastersPhase;

        // The first player is the one on this machine. Every machine starts from the same seed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameState StartMatch(uint seed, params Player[] players)
        {
            var state = new GameState { TurnCounter = 1, LocalPlayer = players[0] };
            foreach (var player in players)
            {
                var island = new Island { Owner = player, root = new GameObject("Island " + player.UserName),
                    skins = new PlayerSkins(player.civilization, GameData.Skins) };
                island.statistics.Storage.stored = new ResourceAmount { food = 10, wood = 10, stone = 10, gold = 10, hammer = 5, military = 2 };
                state.Players.Add(player);
                state.Islands.Add(island);
            }
            state.DisastersPhase = new DisastersPhase { GameState = state, disasters = Disasters.Make(seed) };
            Current = state;
            Log.LogInfo($"match started with {string.Join(", ", Array.ConvertAll(players, p => p.UserName))}, turn 1");
            return state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndMatch()
        {
            if (Current == this) Current = null;
            Log.LogInfo("match ended");
        }

        public Island IslandOf(Player player) => Islands[Players.IndexOf(player)];

        // A new turn: the shared seed moves on and the disasters phase runs.
        public void NextTurn(Action phaseDone = null)
        {
            TurnCounter++;
            DisastersPhase.disasters.seed = DisastersPhase.disasters.seed * 1664525u + 1013904223u;
            Log.LogInfo($"turn {TurnCounter}: disasters phase");
            DisastersPhase.ExecuteOccurrences(DisastersPhase.RandomOccurrences(),
                new Il2CppSystem.Action(() => { Log.LogInfo($"turn {TurnCounter}: disasters phase over"); phaseDone?.Invoke(); }));
        }
    }

    public class Disaster : Il2CppSystem.Object
    {
        public string name;
        public ResourceAmount damage;
    }

    public class Disasters : Il2CppSystem.Object
    {
        public Disaster tsunami, robbers, fire, meteorite;
        // The turn's seed that every machine shares.
        public uint seed;

        internal static Disasters Make(uint seed) => new Disasters
        {
            seed = seed,
            tsunami = new Disaster { name = "tsunami", damage = new ResourceAmount { food = 3, wood = 2 } },
            robbers = new Disaster { name = "robbers", damage = new ResourceAmount { gold = 3 } },
            fire = new Disaster { name = "fire", damage = new ResourceAmount { wood = 3, food = 1 } },
            meteorite = new Disaster { name = "meteorite", damage = new ResourceAmount { stone = 3, hammer = 2 } },
        };
    }

    public class DisasterOccurrence : Il2CppSystem.Object
    {
        public Disaster disaster;
        public Player source, target;
        public uint seed;

        public DisasterOccurrence(Disaster disaster, Player source, Player target, uint seed)
        {
            this.disaster = disaster; this.source = source; this.target = target; this.seed = seed;
        }
    }

    public class DisastersPhase : Il2CppSystem.Object
    {
        public GameState GameState;
        public Disasters disasters;

        // From the shared seed: each island has one chance in four of a fire or a tsunami.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppReferenceArray<DisasterOccurrence> RandomOccurrences()
        {
            var list = new List<DisasterOccurrence>();
            uint s = disasters.seed;
            foreach (var player in GameState.Players)
            {
                s = s * 1103515245u + 12345u;
                if ((s >> 16) % 4 != 0) continue;
                var disaster = (s >> 20) % 2 == 0 ? disasters.fire : disasters.tsunami;
                list.Add(new DisasterOccurrence(disaster, player, player, s));
            }
            return list.ToArray();
        }

        // Each occurrence costs its target; robbers carry what they take to their source.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteOccurrences(Il2CppReferenceArray<DisasterOccurrence> occurrences, Il2CppSystem.Action done)
        {
            foreach (var o in occurrences)
            {
                var target = GameState.IslandOf(o.target).statistics;
                var taken = Math.Min(o.disaster.damage.gold, target.Storage.stored.gold);
                target.RemoveResource(o.disaster.damage);
                if (o.disaster == disasters.robbers) GameState.IslandOf(o.source).statistics.AddResource(new ResourceAmount { gold = taken });
                GameState.Log.LogInfo($"turn {GameState.TurnCounter}: {o.disaster.name} from {o.source.UserName} hits {o.target.UserName} ({o.disaster.damage})");
            }
            done?.Invoke();
        }
    }
}
