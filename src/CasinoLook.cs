using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelsaNex.ModCore;
using MelsaNex.ModCore.Tools;
using UnityEngine;
using DK = DiceKingdoms.Game;
using UI = DiceKingdoms.Interface;
using Type = System.Type;

namespace MelsaNex.Casino
{
    /// <summary>The Casino's own face: a copy of the market's model whose meshes are swapped for the casino model that
    /// matches the civilization's style, with icons rendered in the player colours.</summary>
    internal static class CasinoLook
    {
        /// <summary>The styles a casino can wear; "reskin" is a European market that already wears custom meshes.</summary>
        internal static readonly string[] Styles =
            new string[] { "europe", "middle-east", "viking", "ancient", "maya", "japan", "reskin" };

        /// <summary>
        /// "japan" and "reskin" are absent because StyleOf decides them from mesh names, not from a
        /// part's name suffix.
        /// </summary>
        static readonly string[] Tokens = new string[] { "europe", "middle-east", "viking", "ancient", "maya" };

        static readonly Dictionary<IntPtr, DK.BuildingVisual> Copies = new Dictionary<IntPtr, DK.BuildingVisual>();
        static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Mesh> SlotMeshes = new Dictionary<string, Mesh>();
        static readonly HashSet<string> TextPicturesDone = new HashSet<string>();

        static Mesh _empty;

        /// <summary>The frame the game data was known loaded in: before that no look is built.</summary>
        static int _loadedFrame = -1;
        /// <summary>
        /// Guards re-entry: the postfix asks GetBuildingVisualPrefab for the market, which runs
        /// this same postfix again.
        /// </summary>
        static bool _inside;

        internal static void Install(Patcher patcher)
        {
            try
            {
                var lookup = AccessTools.Method(typeof(DK.PlayerSkins), "GetBuildingVisualPrefab");
                // Runs last among postfixes so this result replaces any set before it.
                patcher.Harmony.Patch(lookup, postfix: new HarmonyMethod(typeof(CasinoLook), nameof(LookPostfix)) { priority = Priority.Last });
            }
            catch (Exception ex) { Plugin.L.LogError("casino look hook: " + ex); }

            ModCore.ModCore.Civilizations.WhenGameDataLoaded(() =>
            {
                // Remembered so LookPostfix only builds looks from a later frame on.
                _loadedFrame = Time.frameCount;
                Later.Run(Prepare);
            });
        }

        /// <summary>Builds every civilization's look once the game data is loaded: the first five civilizations as
        /// themselves, then every modded civilization as the one it borrows its skins from.</summary>
        static void Prepare()
        {
            try
            {
                var scripts = Resources.FindObjectsOfTypeAll<UI.SkinRegistry>();
                // Without a skin registry or the casino type nothing is prepared ahead; looks are
                // then built when first requested.
                if (scripts.Length == 0 || CasinoType.Type == null) return;

                var keys = new List<(int, int)> { (0, 0), (1, 1), (2, 2), (3, 3), (4, 4) };
                foreach (var civ in ModCore.ModCore.Civilizations.All)
                    keys.Add((civ.Id, civ.SkinsLike));

                foreach (var key in keys)
                {
                    try
                    {
                        // Skins are built from the civilization borrowed from and then relabelled
                        // with its own id, so the borrowed market model is picked.
                        var skins = new DK.PlayerSkins((UI.Civilization)key.Item2, scripts[0]);
                        if (key.Item1 != key.Item2) skins.civilization = (UI.Civilization)key.Item1;
                        // The result is discarded; the call only runs LookPostfix, which fills
                        // Copies.
                        skins.GetBuildingVisualPrefab(CasinoType.Type);
                    }
                    catch (Exception ex) { Plugin.Once("prepare" + key.Item1, "casino look for civilization " + key.Item1 + ": " + ex.Message); }
                }
                // Counts distinct market models, not civilizations, since several civilizations
                // can share one market prefab.
                Plugin.L.LogInfo("casino looks ready: " + Copies.Count);
            }
            catch (Exception ex) { Plugin.Once("prepare", "casino looks: " + ex); }
        }

        /// <summary>Answers a request for the Casino's model with a copy of the market's model dressed as a casino,
        /// one per market look.</summary>
        public static void LookPostfix(DK.PlayerSkins __instance, DK.BuildingType __0, ref DK.BuildingVisual __result)
        {
            if (_inside || __0 == null || __0.name != DK.BuildingTypeName.Casino || __instance == null || CasinoType.Market == null) return;
            // A request in the frame the data loaded in, or before any load, is left with the
            // game's own result.
            if (_loadedFrame < 0 || Time.frameCount <= _loadedFrame) return;
            _inside = true;
            try
            {
                var pick = __instance.GetBuildingVisualPrefab(CasinoType.Market);
                if (pick == null) return;
                // A destroyed copy compares equal to null under Unity's equality and is rebuilt.
                if (Copies.TryGetValue(pick.Pointer, out var cached) && cached != null) { __result = cached; return; }
                var made = Make(pick);
                if (made != null)
                {
                    Copies[pick.Pointer] = made;
                    __result = made;
                }
            }
            catch (Exception ex) { Plugin.Once("look", "casino look: " + ex); }
            finally { _inside = false; }
        }

        /// <summary>A copy of the market building with the casino model in every visible mesh part and the hidden parts
        /// blanked; its icons are rendered afresh in the player colours.</summary>
        static DK.BuildingVisual Make(DK.BuildingVisual market)
        {
            var style = StyleOf(market);
            var mesh = MeshOf(style);
            if (mesh == null) return null;

            var copy = Prefabs.Copy(market);

            var touched = 0; var hidden = 0;
            foreach (var filter in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                if (GroupOf(filter.gameObject.name) == null) continue;
                var parent = filter.transform.parent;
                var showing = parent != null && parent.gameObject.activeSelf;
                // Parts under an inactive parent or already blanked get the empty mesh so no
                // market geometry shows through.
                if (!showing || (filter.sharedMesh != null && filter.sharedMesh.name == "custom-empty"))
                {
                    filter.sharedMesh = Empty;
                    hidden++;
                    continue;
                }
                filter.sharedMesh = ForSlots(mesh, style, filter.GetComponent<MeshRenderer>());
                touched++;
            }

            foreach (var lod in copy.GetComponentsInChildren<LODGroup>(true))
                try { lod.RecalculateBounds(); } catch { }
            Plugin.L.LogInfo("casino look '" + style + "' made from '" + market.gameObject.name + "' (" + touched + " meshes, " + hidden + " blanked)");

            // Rendered icons take the size of the first existing icon, or 256 by 256 when there is
            // none.
            var like = copy.icons != null && copy.icons.Length > 0 ? copy.icons[0] : null;
            var w = like != null ? Mathf.RoundToInt(like.rect.width) : 256;
            var h = like != null ? Mathf.RoundToInt(like.rect.height) : 256;
            var iconName = "org.melsanex.dicekingdoms.casino casino-" + style;
            IconRenderer.PlayerColours(iconName, copy.gameObject, IconView.Building, w, h, sprites =>
            {
                // The callback may run later, so the copy is checked again here before its icons
                // are set.
                if (copy == null || sprites == null) return;
                var oldIcons = copy.icons;
                // Keeps the old icon count: with 4 old icons and 3 rendered sprites, slots 0 to 2
                // get the new sprites and slot 3 keeps its old one. Extra sprites beyond the old
                // count are dropped.
                int n = oldIcons != null ? oldIcons.Length : sprites.Length;
                var icons = new Il2CppReferenceArray<Sprite>(n);
                for (int i = 0; i < n; i++) icons[i] = i < sprites.Length ? sprites[i] : (oldIcons != null ? oldIcons[i] : null);
                copy.icons = icons;
                TextPictures(iconName, sprites, oldIcons);
            });

            return copy;
        }

        /// <summary>Registers the rendered icons as text pictures in place of the icons they replace, once per icon name.</summary>
        static void TextPictures(string iconName, Sprite[] sprites, Il2CppReferenceArray<Sprite> oldIcons)
        {
            try
            {
                // Runs once per icon name, even when several copies render icons under the same
                // name.
                if (!TextPicturesDone.Add(iconName)) return;
                var entries = new List<TextSprites.Entry>();
                for (int i = 0; i < sprites.Length; i++)
                {
                    var sprite = sprites[i];
                    // Sprites beyond the old icons reuse the last old icon's name: with 2 old
                    // icons, sprite 2 pairs with icon 1.
                    var model = oldIcons != null && oldIcons.Length > 0 ? oldIcons[Math.Min(i, oldIcons.Length - 1)] : null;
                    if (sprite == null || model == null) continue;
                    entries.Add(new TextSprites.Entry(sprite.name, model.name, () => Sprites.ReadableCopy(sprite)));
                }
                var added = TextSprites.AddLike(iconName + " Text", entries, IconRenderer.CacheKey(iconName));
                Plugin.L.LogInfo("casino look: " + added + " text pictures for '" + iconName + "'");
            }
            catch (Exception ex) { Plugin.L.LogError("casino look: text pictures failed: " + ex.Message); }
        }

        /// <summary>The style the market is built in, read from the names of its visible mesh parts.</summary>
        static string StyleOf(DK.BuildingVisual market)
        {
            string token = null;
            bool worn = false, japan = false;
            foreach (var filter in market.GetComponentsInChildren<MeshFilter>(true))
            {
                var group = GroupOf(filter.gameObject.name);
                if (group == null) continue;
                var parent = filter.transform.parent;
                if (parent == null || !parent.gameObject.activeSelf) continue;
                var meshName = filter.sharedMesh != null ? filter.sharedMesh.name : "";
                if (meshName == "custom-empty") continue;
                // Checked before the plain "custom-" prefix, which "custom-jp-" would also match.
                if (meshName.StartsWith("custom-jp-", StringComparison.Ordinal)) japan = true;
                else if (meshName.StartsWith("custom-", StringComparison.Ordinal)) worn = true;

                if (token == null)
                    foreach (var candidate in Tokens)
                        if (group.EndsWith("-" + candidate, StringComparison.Ordinal)) { token = candidate; break; }
            }

            // Japanese meshes win over everything; custom meshes turn only a European market into
            // "reskin".
            if (japan) return "japan";
            if (token == null) token = "europe";
            if (worn && token == "europe") return "reskin";
            return token;
        }

        /// <summary>The casino model for a style, loaded from the assembly's resources once.</summary>
        static Mesh MeshOf(string style)
        {
            if (Meshes.TryGetValue(style, out var cached) && cached != null) return cached;

            var assembly = typeof(CasinoLook).Assembly;
            var resource = "models/casino-" + style + ".dkmesh.gz";
            // A missing model is logged once per style, and the caller falls back to the game's
            // own look.
            if (assembly.GetManifestResourceInfo(resource) == null)
            {
                Plugin.Once("model:" + style, "casino model missing: " + resource);
                return null;
            }

            byte[] gz;
            using (var stream = assembly.GetManifestResourceStream(resource))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                gz = buffer.ToArray();
            }

            // Built from the first 12 hex digits of the SHA-1 of the compressed bytes, so changing
            // the bundled model changes the version passed to the loader.
            var version = Plugin.Version + "+" + Convert.ToHexString(SHA1.HashData(gz)).Substring(0, 12);
            var mesh = ModCore.Tools.Meshes.LoadDkmesh("casino-" + style,
                () => new GZipStream(new MemoryStream(gz), CompressionMode.Decompress), version, out _, out _);
            mesh.name = "casino-" + style;
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Meshes[style] = mesh;
            return mesh;
        }

        /// <summary>The model spread over the renderer's material slots: all of it in the first "Colored-Paper" slot
        /// (slot 0 when there is none), nothing in the others.</summary>
        static Mesh ForSlots(Mesh mesh, string style, MeshRenderer rend)
        {
            var materials = rend != null ? rend.sharedMaterials : null;
            // With one material or none, the model is used unchanged.
            if (materials == null || materials.Length <= 1) return mesh;

            int slot = 0;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null && materials[i].name.StartsWith("Colored-Paper", StringComparison.Ordinal)) { slot = i; break; }

            // One split per style, slot and material count, for example "viking/2/3".
            var key = style + "/" + slot + "/" + materials.Length;
            if (SlotMeshes.TryGetValue(key, out var split) && split != null) return split;

            split = UnityEngine.Object.Instantiate(mesh);
            split.name = mesh.name + "#" + key;
            split.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Holds the triangles of every submesh together.
            var triangles = mesh.triangles;
            Il2CppStructArray<int> none = new int[0];
            // One submesh per material: with 3 materials and slot 1, submeshes 0 and 2 stay empty.
            split.subMeshCount = materials.Length;
            for (int i = 0; i < materials.Length; i++)
                split.SetTriangles(i == slot ? triangles : none, i);
            SlotMeshes[key] = split;
            return split;
        }

        static Mesh Empty
        {
            get
            {
                if (_empty == null)
                {
                    // This name is what Make and StyleOf test to treat a part as blanked.
                    _empty = new Mesh { name = "custom-empty" };
                    _empty.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _empty;
            }
        }

        /// <summary>The part a mesh object belongs to: its name up to "-mesh_LOD", or null for any other object.</summary>
        static string GroupOf(string name)
        {
            var at = name.IndexOf("-mesh_LOD", StringComparison.Ordinal);
            // A name that starts with "-mesh_LOD" has no part name and counts as no part.
            if (at <= 0) return null;
            return name.Substring(0, at);
        }
    }
}
