// Stand-in for the game: its building types, the data load that builds them, the model pool and
// the network's type indexes. The game cannot be had here; these do its part in plain code.
// Methods that plug-ins patch are kept from inlining so that patches run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum BuildingTypeName { House, Farm, Lumberyard, Quarry, Market, University, Casino }

    public struct ResourceAmount
    {
        public int food, wood, stone, gold, hammer, military;
        public override string ToString() => $"food {food}, wood {wood}, stone {stone}, gold {gold}, hammer {hammer}, military {military}";
    }

    public class BuildingType : Il2CppSystem.Object
    {
        public BuildingTypeName name;
        public Vector3[] localPositions, localPositionsInWater;
        public float[] heightOverrides;
        public BuildingVisual visualPrefab;
        public ResourceAmount storageCapacity, cost, pillageReward, remainsReward;
        public int tier, bulkSize, health;
        public bool fortification, garrison, hasEffectDescription;
    }

    public class BuildingTypes : UnityEngine.Object
    {
        public Il2CppReferenceArray<BuildingType> Types { get; set; }
        public BuildingType market;
        public Dictionary<BuildingTypeName, BuildingType> typesByName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            typesByName = new Dictionary<BuildingTypeName, BuildingType>();
            foreach (var type in Types) typesByName[type.name] = type;
            market = typesByName[BuildingTypeName.Market];
        }
    }

    public class BuildingVisual : MonoBehaviour
    {
        public Il2CppReferenceArray<Sprite> icons;
    }

    public class PlayerSkins : Il2CppSystem.Object
    {
        public Civilization civilization;
        private readonly SkinRegistry _registry;
        // The skins are those of the civilization it was made for, whatever it is labelled later.
        private readonly Civilization _skins;

        public PlayerSkins(Civilization civilization, SkinRegistry registry)
        {
            this.civilization = civilization;
            _skins = civilization;
            _registry = registry;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BuildingVisual GetBuildingVisualPrefab(BuildingType type)
            => type.name == BuildingTypeName.Market ? _registry.markets[(int)_skins] : type.visualPrefab;
    }

    // The model pool: how many models of each type are kept ready.
    public class PoolingBuffering : MonoBehaviour
    {
        public BuildingTypes buildingTypes;
        public Dictionary<BuildingType, int> pools;

        private void Awake()
        {
            var closure = new __c__DisplayClass4_0 { __4__this = this, buildingTypeFactors = new Dictionary<BuildingType, int>() };
            closure._Awake_b__0();
        }

        public sealed class __c__DisplayClass4_0 : Il2CppSystem.Object
        {
            public PoolingBuffering __4__this;
            public Dictionary<BuildingType, int> buildingTypeFactors;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _Awake_b__0()
            {
                foreach (var type in __4__this.buildingTypes.Types)
                    if (!buildingTypeFactors.ContainsKey(type)) buildingTypeFactors.Add(type, Math.Max(1, type.bulkSize));
                __4__this.pools = new Dictionary<BuildingType, int>();
                foreach (var pair in buildingTypeFactors) __4__this.pools[pair.Key] = pair.Value * 4;
            }
        }
    }

    // Loads the game data: skins, building types, the network's indexes and the model pool.
    public static class GameData
    {
        public static BuildingTypes Types { get; private set; }
        public static SkinRegistry Skins { get; private set; }

        internal static readonly string[] Styles = { "europe", "middle-east", "viking", "ancient", "maya" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            var registry = new GameObject("Skins").AddComponent<SkinRegistry>();
            for (int civ = 0; civ < Styles.Length; civ++) registry.markets.Add(Market(Styles[civ]));
            Skins = registry;

            BuildingType Type(BuildingTypeName name, int tier, ResourceAmount cost) => new BuildingType
            {
                name = name, tier = tier, cost = cost, bulkSize = name == BuildingTypeName.Market ? 2 : 1, health = 10,
                localPositions = new[] { new Vector3(0, 0, 0) }, localPositionsInWater = new Vector3[0], heightOverrides = new float[0],
                visualPrefab = name == BuildingTypeName.Market ? registry.markets[0] : null,
            };
            var types = new BuildingTypes { name = "BuildingTypes" };
            types.Types = new[]
            {
                Type(BuildingTypeName.House, 1, new ResourceAmount { wood = 1 }),
                Type(BuildingTypeName.Farm, 1, new ResourceAmount { wood = 1 }),
                Type(BuildingTypeName.Lumberyard, 1, new ResourceAmount { wood = 1, stone = 1 }),
                Type(BuildingTypeName.Quarry, 1, new ResourceAmount { wood = 2 }),
                Type(BuildingTypeName.Market, 2, new ResourceAmount { wood = 2, stone = 1, gold = 1 }),
                Type(BuildingTypeName.University, 2, new ResourceAmount { wood = 2, stone = 2, gold = 2 }),
            };
            types.Init();
            Types = types;

            // Both wake on activation, once their type list is set.
            var network = new GameObject("Network");
            network.SetActive(false);
            network.AddComponent<Network.BuildingSerialization>().buildingTypes = types;
            network.AddComponent<PoolingBuffering>().buildingTypes = types;
            network.SetActive(true);
        }

        // A market prefab in one style: visible parts under an active LOD object, one hidden part
        // under an inactive one, renderers with materials, and two icons.
        private static BuildingVisual Market(string style)
        {
            var root = new GameObject("market-" + style);
            var visual = root.AddComponent<BuildingVisual>();
            root.AddComponent<LODGroup>();
            var lod = new GameObject("LOD0");
            lod.transform.SetParent(root.transform, false);
            var extras = new GameObject("Extras");
            extras.transform.SetParent(root.transform, false);
            extras.SetActive(false);
            Part(lod, "roof-" + style, "Colored-Paper (Instance)", "Wood");
            Part(lod, "walls-" + style, "Stone");
            Part(extras, "awning-" + style, "Cloth");
            var icons = new Il2CppReferenceArray<Sprite>(2);
            for (int i = 0; i < 2; i++)
            {
                icons[i] = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
                icons[i].name = "market-" + style + "-icon-" + i;
            }
            visual.icons = icons;
            return visual;
        }

        private static void Part(GameObject parent, string part, params string[] materials)
        {
            var go = new GameObject(part + "-mesh_LOD0");
            go.transform.SetParent(parent.transform, false);
            var mesh = new Mesh { name = "market-" + part, vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) } };
            mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = Array.ConvertAll(materials, m => new Material(m));
        }
    }
}

namespace DiceKingdoms.Network
{
    // The network names building types by their index in the type list.
    public class BuildingSerialization : MonoBehaviour
    {
        public DiceKingdoms.Game.BuildingTypes buildingTypes;
        public Dictionary<DiceKingdoms.Game.BuildingType, int> indexes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            indexes = new Dictionary<DiceKingdoms.Game.BuildingType, int>();
            var types = buildingTypes.Types;
            for (int i = 0; i < types.Length; i++) indexes[types[i]] = i;
        }
    }
}
