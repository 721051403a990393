// Stand-in for the mod framework's tools: patching with a count of what worked, prefab copies,
// icon rendering, sprites for text and readable sprite copies. The framework cannot be had here;
// nothing is drawn, so rendered icons are blank textures of the asked size.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelsaNex.ModCore.Tools
{
    // Patches one plug-in's hooks and keeps going past a hook that fails, so one broken hook
    // does not take the others down; Summary tells how many took.
    public sealed class Patcher
    {
        private readonly string _id;
        private readonly ManualLogSource _log;
        private int _patched, _failed;

        public Patcher(string id, ManualLogSource log)
        {
            _id = id;
            _log = log;
            Harmony = new Harmony(id);
        }

        public Harmony Harmony { get; }

        public void Patch(Type type, string method, Type patches, string? prefix, string? postfix)
        {
            var original = AccessTools.Method(type, method);
            if (original == null) { _log.LogError($"{_id}: {type.Name}.{method} not found"); _failed++; return; }
            try
            {
                Harmony.Patch(original,
                    prefix == null ? null : new HarmonyMethod(patches, prefix),
                    postfix == null ? null : new HarmonyMethod(patches, postfix));
                _patched++;
            }
            catch (Exception e)
            {
                _log.LogError($"{_id}: {type.Name}.{method} could not be patched: {e.Message}");
                _failed++;
            }
        }

        public void Summary() => _log.LogInfo($"{_id}: {_patched} patched, {_failed} failed");
    }

    public static class Prefabs
    {
        private static GameObject _holder;

        // A copy that the game can use as a prefab of its own. It is kept under an inactive holder
        // so that it gets no engine messages, and hidden and unsaved as a prefab is.
        public static T Copy<T>(T prefab) where T : Component
        {
            if (_holder == null)
            {
                _holder = new GameObject("ModCore prefabs");
                _holder.SetActive(false);
                _holder.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_holder);
            }
            var copy = Object.Instantiate(prefab);
            copy.transform.SetParent(_holder.transform, false);
            copy.gameObject.hideFlags = HideFlags.HideAndDontSave;
            return copy;
        }
    }

    public enum IconView { Building, Unit }

    public static class IconRenderer
    {
        private static readonly string[] Colours = { "red", "blue", "green", "yellow", "purple", "orange" };

        // One icon per player colour. The framework renders the model from the view's angle, later;
        // here nothing is drawn, so the model and view go unused and done runs at once.
        public static void PlayerColours(string name, GameObject model, IconView view, int width, int height, Action<Sprite[]> done)
        {
            var sprites = new Sprite[Colours.Length];
            for (int i = 0; i < Colours.Length; i++)
            {
                sprites[i] = Sprite.Create(new Texture2D(width, height), new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f);
                sprites[i].name = name + " " + Colours[i];
            }
            done(sprites);
        }

        // Where the framework would keep rendered icons between sessions.
        public static string CacheKey(string name) => "icons/" + name;
    }

    // Sprites that text can show inline, by sprite asset.
    public static class TextSprites
    {
        private static readonly Dictionary<string, List<string>> Names = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, List<Sprite>> Added = new Dictionary<string, List<Sprite>>();

        public sealed class Entry
        {
            public Entry(string spriteName, string likeName, Func<Sprite> make) { SpriteName = spriteName; LikeName = likeName; Make = make; }

            public string SpriteName { get; }
            // The sprite whose size in text the new one takes; text is not laid out here.
            public string LikeName { get; }
            // Called only for a sprite not yet added, so no copy is made twice.
            public Func<Sprite> Make { get; }
        }

        // cacheKey names the framework's stored copies; nothing is stored here.
        public static int AddLike(string asset, List<Entry> entries, string cacheKey)
        {
            if (!Names.TryGetValue(asset, out var names))
            {
                Names[asset] = names = new List<string>();
                Added[asset] = new List<Sprite>();
            }
            int count = 0;
            foreach (var entry in entries)
            {
                if (names.Contains(entry.SpriteName)) continue;
                names.Add(entry.SpriteName);
                Added[asset].Add(entry.Make());
                count++;
            }
            return count;
        }

        // The host's side: what a sprite asset holds, in the order added.
        public static IReadOnlyList<Sprite> Get(string asset)
            => Added.TryGetValue(asset, out var sprites) ? sprites : Array.Empty<Sprite>();
    }

    public static class Sprites
    {
        // A sprite whose pixels can be read, on a texture of its own. The engine's sprite here has
        // no pivot or scale to read back, so the usual centre and 100 pixels per unit are used.
        public static Sprite ReadableCopy(Sprite sprite)
        {
            var texture = new Texture2D(sprite.texture.width, sprite.texture.height);
            texture.SetPixels(sprite.texture.GetPixels());
            texture.Apply();
            var copy = Sprite.Create(texture, sprite.rect, new Vector2(0.5f, 0.5f), 100f);
            copy.name = sprite.name;
            return copy;
        }
    }
}
