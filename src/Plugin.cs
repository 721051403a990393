using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.EventSystems;
using Dk = global::DiceKingdoms;
using MelsaNex.ModCore;
using MelsaNex.ModCore.Tools;
using MelsaNex.UiKit;

namespace MelsaNex.Casino
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("MelsaNex.ModCore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("MelsaNex.UiKit", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("Dice-Kingdoms.exe")]
    public sealed class Plugin : BasePlugin
    {
        public const string Guid = "org.melsanex.dicekingdoms.casino";
        public const string Name = "DiceKingdoms Casino";
        public const string Version = "1.0.2";

        internal static BepInEx.Logging.ManualLogSource L;
        internal static bool On;

        public override void Load()
        {
            Tx.Load();
            L = Log;
            var patcher = new Patcher(Guid, Log);
            Casino.Install(patcher);
            CasinoType.Install(patcher);
            CasinoLook.Install(patcher);
            CasinoPanel.Install(patcher);
            Wheel.Install(patcher);
            var ui = UiKit.UiKit.CreateScope(Guid);
            WheelWindow.Install(ui, patcher);
            SettingsWindow.Install(ui);
            patcher.Summary();

            ModCore.ModCore.Mods.Switch(Config, true, false,
                "Turns the Casino rule of this mod on or off.")
                .WhenOn(() => { On = true;  WheelWindow.Refresh(); },
                        () => { On = false; WheelWindow.Refresh(); });
        }

        private static readonly HashSet<string> Logged = new HashSet<string>();
        internal static void Once(string key, string message)
        {
            // Each key is logged only once for the life of the process, so later failures under
            // the same key are silent.
            if (Logged.Add(key)) L?.LogError(message);
        }
    }

    // The casino building as a type of its own: it has a model, a tier and
    // a cost, and a human player can build it on an island that has a
    // university.
    internal static class CasinoType
    {
        internal const Dk.Game.BuildingTypeName Name = Dk.Game.BuildingTypeName.Casino;
        internal static Dk.Game.BuildingType Type;

        // Its model. It has no visual of its own, so it borrows the
        // market's.
        internal static Dk.Game.BuildingType Market;

        internal static void Install(Patcher patcher)
        {
            patcher.Patch(typeof(Dk.Game.BuildingTypes), "Init", typeof(CasinoType),
                null, nameof(InitPostfix));
            patcher.Patch(typeof(Dk.Network.BuildingSerialization), "Awake", typeof(CasinoType),
                null, nameof(SerializationPostfix));
            patcher.Patch(typeof(Dk.Interface.BuildInterface), "InitBuildingButtons",
                typeof(CasinoType), "ButtonsPrefix", null);
            patcher.Patch(typeof(Dk.Game.BuildData), "CanBuildType", typeof(CasinoType),
                null, nameof(CanBuildPostfix));
            patcher.Patch(typeof(Dk.Game.BuildData), "Unlocked", typeof(CasinoType),
                null, nameof(UnlockedPostfix));
            patcher.Patch(typeof(Dk.Game.PoolingBuffering.__c__DisplayClass4_0),
                "_Awake_b__0", typeof(CasinoType), "PoolingPrefix", null);
            // One casino per island, as a rule of the casino.
            ModCore.ModCore.Buildings.SuggestLimit(Name, 1, Casino.Rule);

            // The game data is loaded later and may be loaded again, so the
            // casino is added whenever it is, and to what exists already.
            ModCore.ModCore.Civilizations.GameDataLoaded += AddToExisting;
            // Covers type lists and serializations that were loaded before the plugin.
            AddToExisting();
        }

        // Every building type list already loaded gets the casino, and every
        // building serialization its index.
        private static void AddToExisting()
        {
            try
            {
                var all = Resources.FindObjectsOfTypeAll<Dk.Game.BuildingTypes>();
                for (int i = 0; i < all.Length; i++) Append(all[i]);
                var serializations = Resources.FindObjectsOfTypeAll<Dk.Network.BuildingSerialization>();
                for (int i = 0; i < serializations.Length; i++) AddIndex(serializations[i]);
            }
            catch (Exception e)
            {
                // Only the message is logged, and as a warning, because this runs again on every
                // data load.
                Plugin.L.LogWarning("casino type (existing data): " + e.Message);
            }
        }

        public static void InitPostfix(Dk.Game.BuildingTypes __instance)
        {
            try { Append(__instance); }
            catch (Exception e) { Plugin.Once("init", "casino type: " + e); }
        }

        // The type list is an array, so it is replaced by one a slot longer;
        // the casino goes into the lookup by name as well.
        private static void Append(Dk.Game.BuildingTypes types)
        {
            var existing = types?.Types;
            // An empty or missing list is left alone. The check below makes Append idempotent, so
            // the Init postfix, AddToExisting and later reloads each add the casino at most once
            // per list.
            if (existing == null || existing.Length == 0) return;
            foreach (var b in existing)
                if (b != null && b.name == Name) return;
            var market = types.market;
            if (market == null) return;
            Market = market;

            // One BuildingType object is shared by every type list, so the Pointer comparisons in
            // AddIndex and ButtonsPrefix match it in any of them.
            if (Type == null)
            {
                Type = new Dk.Game.BuildingType
                {
                    name = Name,
                    localPositions = market.localPositions,
                    localPositionsInWater = market.localPositionsInWater,
                    heightOverrides = market.heightOverrides,
                    visualPrefab = market.visualPrefab,
                    storageCapacity = default,
                    cost = new Dk.Game.ResourceAmount { wood = 3, stone = 2, gold = 2, hammer = 1 },
                    tier = 2,
                    bulkSize = market.bulkSize,
                    health = 20,
                    fortification = false,
                    garrison = false,
                    pillageReward = new Dk.Game.ResourceAmount { gold = 3 },
                    remainsReward = new Dk.Game.ResourceAmount { wood = 1, stone = 1 },
                    hasEffectDescription = true,
                };
            }
            // With 20 types the new array holds 21, the casino sits at index 20, and the log reads
            // "added as building type 20 of 21".
            var grown = new Il2CppInterop.Runtime.InteropTypes.Arrays
                .Il2CppReferenceArray<Dk.Game.BuildingType>(existing.Length + 1);
            for (int i = 0; i < existing.Length; i++) grown[i] = existing[i];
            grown[existing.Length] = Type;
            types.Types = grown;
            var byName = types.typesByName;
            if (byName != null && !byName.ContainsKey(Name)) byName.Add(Name, Type);
            Plugin.L.LogInfo($"casino: added as building type "
                + $"{existing.Length} of {grown.Length}");
        }

        // The model pool keeps a factor for every building type; the casino
        // gets a factor of 1.
        public static void PoolingPrefix(Dk.Game.PoolingBuffering.__c__DisplayClass4_0 __instance)
        {
            try
            {
                var factors = __instance.buildingTypeFactors;
                // The pool keys factors by the shared Type, so each pool gets the casino once.
                if (Type != null && factors != null && !factors.ContainsKey(Type)) factors.Add(Type, 1);
            }
            catch (Exception e) { Plugin.Once("pooling", "casino (model pool): " + e); }
        }

        // The network names building types by their index, so the casino
        // gets the index it has in the type list.
        public static void SerializationPostfix(Dk.Network.BuildingSerialization __instance)
        {
            try { AddIndex(__instance); }
            catch (Exception e) { Plugin.Once("serialization", "casino type (network): " + e); }
        }

        private static void AddIndex(Dk.Network.BuildingSerialization s)
        {
            if (Type == null || s?.indexes == null || s.buildingTypes?.Types == null) return;
            var types = s.buildingTypes.Types;
            // The index is the casino's position in this serialization's own type list. If the
            // casino is not in that list, no index is added.
            for (int i = 0; i < types.Length; i++)
                if (types[i] != null && types[i].Pointer == Type.Pointer)
                {
                    if (!s.indexes.ContainsKey(Type)) s.indexes.Add(Type, i);
                    return;
                }
        }

        // Copy the building list with the casino in or out, depending on the
        // setting, every time the buttons are rebuilt.
        public static void ButtonsPrefix(Dk.Interface.BuildInterface __instance)
        {
            try
            {
                var old = __instance.buildableBuildingTypes;
                if (old == null || Type == null) return;
                int at = -1;
                for (int i = 0; i < old.Length; i++)
                    if (old[i] != null && old[i].Pointer == Type.Pointer) { at = i; break; }
                bool on = Casino.On;
                // The list already matches the setting, so nothing is copied. Turning off a list
                // of 12 with the casino at 5 gives 11 entries in the same order. Turning on a list
                // of 11 gives 12 with the casino last.
                if (on == (at >= 0)) return;
                var grown = new Il2CppInterop.Runtime.InteropTypes.Arrays
                    .Il2CppReferenceArray<Dk.Game.BuildingType>(on ? old.Length + 1 : old.Length - 1);
                int n = 0;
                for (int i = 0; i < old.Length; i++)
                    if (i != at) grown[n++] = old[i];
                if (on) grown[n] = Type;
                __instance.buildableBuildingTypes = grown;
            }
            catch (Exception e) { Plugin.Once("buttons", "casino button: " + e); }
        }

        // Both gates live on BuildData: the ghost uses CanBuildType, the lock
        // on the button uses Unlocked. Each one checks its own island's grid.
        public static void CanBuildPostfix(Dk.Game.BuildData __instance, Dk.Game.BuildingType __0, ref bool __result)
        {
            try
            {
                // This can only turn true into false. Other building types, and casinos already
                // refused by the game, are left as they are.
                if (!__result || __0 == null || __0.name != Name) return;
                if (!Casino.On) { __result = false; return; }
                var island = __instance.Island;
                // An island with no owner, or with an AI owner, cannot build a casino.
                if (island?.Owner == null || island.Owner.IsAI) { __result = false; return; }
                var grid = island.grid;
                if (grid == null || !HasUniversity(grid)) __result = false;
            }
            catch (Exception e) { Plugin.Once("canbuild", "casino limit: " + e); }
        }

        public static void UnlockedPostfix(Dk.Game.BuildData __instance, Dk.Game.BuildingType __0, ref bool __result)
        {
            try
            {
                if (__0 == null || __0.name != Name) return;
                var grid = __instance.Island?.grid;
                // This replaces the game's answer both ways: a university alone unlocks the
                // button, whatever the setting or owner. The setting and owner are checked only by
                // CanBuildPostfix.
                __result = grid != null && HasUniversity(grid);
            }
            catch (Exception e) { Plugin.Once("unlocked", "casino lock: " + e); }
        }

        // The position id of the first casino building on an island, or -1.
        internal static int Find(Dk.Game.IslandGrid grid)
        {
            if (grid == null) return -1;
            // Only the first casino counts. The id is derived from the building's world position,
            // so IsCasino matches by that same position id.
            foreach (var b in grid.Buildings)
                if (b.type != null && b.type.name == Name)
                    return Dk.Game.Building.Id.OfPosition(b.transform.position).value;
            return -1;
        }

        internal static bool IsCasino(Dk.Game.IslandGrid grid, int id)
        {
            if (grid == null || id < 0) return false;
            foreach (var b in grid.Buildings)
                if (b.type != null && b.type.name == Name
                    && Dk.Game.Building.Id.OfPosition(b.transform.position).value == id)
                    return true;
            return false;
        }

        private static bool HasUniversity(Dk.Game.IslandGrid grid)
        {
            foreach (var b in grid.Buildings)
                if (b.type != null && b.type.name == Dk.Game.BuildingTypeName.University)
                    return true;
            return false;
        }

        /// <summary>
        /// The grid must not be null here.
        /// </summary>
        internal static int Count(Dk.Game.IslandGrid grid)
        {
            int n = 0;
            foreach (var b in grid.Buildings)
                if (b.type != null && b.type.name == Name) n++;
            return n;
        }
    }

    // The casino's button is BuildInterface's research button, swapped while
    // the casino's specialized panel is shown and put back when it is
    // hidden. Its click opens the wheel window.
    internal static class CasinoPanel
    {
        private static Dk.Interface.SpecializedPanel _sensor;
        private static Dk.Interface.BuildInterface _build;
        private static Dk.Interface.ButtonIcon _swapped;
        private static Sprite _savedIcon;
        private static Il2CppSystem.Action _savedClick;
        private static Dk.Interface.StructuredText _savedTip;

        internal static void Install(Patcher patcher)
        {
            patcher.Patch(typeof(Dk.Interface.BuildInterface), "InitBuildingButtons", typeof(CasinoPanel),
                null, nameof(ButtonsPostfix));
            patcher.Patch(typeof(Dk.Interface.BuildInterface), "RefreshButtons", typeof(CasinoPanel),
                null, nameof(RefreshPostfix));
            ModCore.ModCore.Texts.LanguageChanged += () =>
            {
                // A language change rewrites the tool-tip of a button that is still swapped.
                if (_swapped != null) SetTip(_swapped);
            };
        }

        // The casino's specialized panel, built once and added to the
        // building information of the build interface.
        public static void ButtonsPostfix(Dk.Interface.BuildInterface __instance)
        {
            try { Add(__instance); }
            catch (Exception e) { Plugin.Once("panel", "casino panel: " + e); }
        }

        // A refresh repaints the buttons, so the tool-tip is set again.
        public static void RefreshPostfix(Dk.Interface.BuildInterface __instance)
        {
            try
            {
                // Only the build interface whose research button was swapped gets the casino
                // tool-tip.
                if (_swapped != null && _build != null && __instance.Pointer == _build.Pointer)
                    SetTip(_swapped);
            }
            catch (Exception e) { Plugin.Once("panel-refresh", "casino button tooltip: " + e.Message); }
        }

        private static void Add(Dk.Interface.BuildInterface build)
        {
            var info = build?.buildingInformation;
            if (info == null || CasinoType.Type == null) return;
            _build = build;
            if (_sensor == null)
            {
                // An injected type has to be registered in Il2Cpp before AddComponent can create
                // it.
                if (!ClassInjector.IsTypeRegisteredInIl2Cpp<CasinoSelected>())
                    ClassInjector.RegisterTypeInIl2Cpp<CasinoSelected>();
                // Built under an inactive holder, so it does not wake
                // before it is added.
                var holder = new GameObject("DM Casino holder");
                // Nothing under an inactive holder gets Awake or OnEnable, so CasinoSelected
                // cannot report a selection and the panel cannot wake before its rectTransform is
                // set.
                holder.SetActive(false);
                try
                {
                    var go = new GameObject("Casino");
                    go.transform.SetParent(holder.transform, false);
                    var rt = go.AddComponent<RectTransform>();
                    _sensor = go.AddComponent<Dk.Interface.SpecializedPanel>();
                    _sensor.rectTransform = rt;
                    go.AddComponent<CasinoSelected>();
                    info.AddSpecializedPanel(CasinoType.Type, _sensor);
                }
                finally { UnityEngine.Object.Destroy(holder); }
            }
            else info.AddSpecializedPanel(CasinoType.Type, _sensor);
        }

        internal static void Selected(bool on)
        {
            try { if (on) SwapIn(); else SwapOut(); }
            catch (Exception e) { Plugin.Once("panel-swap", "casino button: " + e); }
        }

        // Swaps the research button. The old icon, click and tool-tip are
        // kept so the button is given back as the game made it.
        private static void SwapIn()
        {
            // A second SwapIn without a SwapOut would save the casino's own icon and click as the
            // originals, so it does nothing while a swap is active.
            if (_swapped != null || _build == null) return;
            var original = _build.researchButton != null
                ? _build.researchButton.TryCast<Dk.Interface.ButtonIcon>() : null;
            if (original == null) return;
            _savedIcon = original.Icon;
            _savedClick = original.onClick;
            var tip = original.GetComponent<Dk.Interface.HasToolTip>();
            _savedTip = tip != null ? tip.text : null;
            // The delegate is converted only once and then reused by every later swap.
            _click ??= Click;
            _nativeClick ??= Il2CppInterop.Runtime.DelegateSupport
                .ConvertDelegate<Il2CppSystem.Action>(_click);
            original.onClick = _nativeClick;
            original.Icon = Icon();
            SetTip(original);
            _swapped = original;
        }

        private static void SwapOut()
        {
            var swapped = _swapped;
            // _swapped is cleared before the restore, so SwapOut without a prior SwapIn, or a
            // second SwapOut, does nothing.
            _swapped = null;
            if (swapped == null) return;
            swapped.onClick = _savedClick;
            swapped.Icon = _savedIcon;
            var tip = swapped.GetComponent<Dk.Interface.HasToolTip>();
            // With no saved tool-tip text, the current text is left in place.
            if (tip != null && _savedTip != null) tip.text = _savedTip;
            _savedClick = null;
            _savedIcon = null;
            _savedTip = null;
        }

        // The click and its native delegate are kept in static fields, so
        // they live as long as the button can still call them.
        private static Action _click;
        private static Il2CppSystem.Action _nativeClick;
        private static UnityEngine.Sprite _icon;
        private static Wheel.Outcome[] _iconFaces;

        private static void Click()
        {
            // Kept in its own try so the selection is still cleared when opening the window
            // throws.
            try { WheelWindow.Open(); }
            catch (Exception e) { Plugin.L.LogWarning("casino button: " + e.Message); }
            // Clears the selection the click left on the button.
            try { EventSystem.current?.SetSelectedGameObject(null); }
            catch { }
        }

        private static void SetTip(Dk.Interface.ButtonIcon button)
        {
            var tip = button.GetComponent<Dk.Interface.HasToolTip>();
            if (tip == null) return;
            var args = new Il2CppInterop.Runtime.InteropTypes.Arrays
                .Il2CppReferenceArray<Il2CppSystem.Object>(1);
            // The title goes in as the only argument of the "{0}" format, so the tool-tip shows
            // just the translated title.
            args[0] = (Il2CppSystem.String)Tx.T("window.title");
            tip.text = new Dk.Interface.StructuredText(
                Il2CppSystem.Runtime.CompilerServices.FormattableStringFactory.Create("{0}", args));
        }

        // The icon is the wheel. It depends on the settings, so it is baked
        // from the current faces, and redrawn when they change.
        private static Sprite Icon()
        {
            var faces = Wheel.Faces;
            // The comparison is by array reference, so the icon is redrawn only when Wheel.Faces
            // returns a different array, not when the same array's contents change.
            if (_icon == null || _iconFaces != faces)
            {
                _icon = Sprite.Create(WheelArt.Disc(96, faces),
                    new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 100f);
                // Keeps Resources.UnloadUnusedAssets from freeing the sprite while the static
                // field still holds it.
                _icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _iconFaces = faces;
            }
            return _icon;
        }
    }

    // Tells the panel when the casino's specialized panel is shown and
    // hidden.
    internal sealed class CasinoSelected : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop constructs injected components through this pointer constructor.
        /// </summary>
        public CasinoSelected(IntPtr ptr) : base(ptr) { }
        public void OnEnable() => CasinoPanel.Selected(true);
        public void OnDisable() => CasinoPanel.Selected(false);
    }

    // Runs work on a later frame, from a hidden object that is only active
    // while something is waiting.
    internal static class Later
    {
        private static GameObject _go;

        internal static void Run(Action work)
        {
            // The queue frame is recorded so Tick can hold the work until a later frame.
            Pending.Add((Time.frameCount, work));
            if (_go == null)
            {
                if (!ClassInjector.IsTypeRegisteredInIl2Cpp<CasinoLater>())
                    ClassInjector.RegisterTypeInIl2Cpp<CasinoLater>();
                _go = new GameObject("MelsaNex Casino Later");
                _go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _go.AddComponent<CasinoLater>();
            }
            _go.SetActive(true);
        }

        internal static void Tick()
        {
            int now = Time.frameCount;
            // Only work queued on an earlier frame runs, so work added on this frame, including
            // work added by the callbacks below, waits at least one frame. The due items are
            // copied out and removed before any of them runs, so a callback that calls Run cannot
            // have its new entry removed or run in the same pass.
            var due = Pending.FindAll(p => p.Frame < now);
            Pending.RemoveAll(p => p.Frame < now);
            foreach (var p in due)
            {
                try { p.Work(); }
                catch (Exception e) { Plugin.Once("later", "casino (later): " + e); }
            }
            // With nothing pending the object is deactivated so Update stops running every frame;
            // Run activates it again.
            if (Pending.Count == 0 && _go != null) _go.SetActive(false);
        }

        private static readonly List<(int Frame, Action Work)> Pending = new List<(int Frame, Action Work)>();
    }

    internal sealed class CasinoLater : MonoBehaviour
    {
        public CasinoLater(IntPtr ptr) : base(ptr) { }
        private void Update() => Later.Tick();
    }
}
