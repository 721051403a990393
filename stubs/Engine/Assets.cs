// Stand-in for the engine's assets, values and the few UI and event components the plug-in
// touches. The engine cannot be had here; textures keep their pixels and meshes their triangles,
// nothing is drawn.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Value types, textures, sprites, meshes and a few renderer, layout and event components,
    /// enough to hold the data the plug-in writes and reads back.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        // Nothing is uploaded to a graphics card here: the pixels are already where they are read.
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// In this stub pivot and pixelsPerUnit are dropped, unlike Unity, which keeps them on the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Material : Object
    {
        public Material(string name) => this.name = name;
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> _submeshes = new List<int[]> { new int[0] };
        public Vector3[] vertices { get; set; } = new Vector3[0];

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
                if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        // All submeshes' triangles, one after another.
        public Il2CppStructArray<int> triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();

        /// <summary>
        /// In this stub indices are not checked against the vertices, unlike Unity, which refuses
        /// triangles that point past the vertex array.
        /// </summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            var copy = new int[triangles.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] = triangles[i];
            _submeshes[submesh] = copy;
        }

        internal Mesh Copy()
        {
            var copy = new Mesh { name = name + "(Clone)", vertices = (Vector3[])vertices.Clone() };
            copy._submeshes.Clear();
            foreach (var s in _submeshes) copy._submeshes.Add((int[])s.Clone());
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public sealed class LODGroup : Component
    {
        // Nothing is drawn here, so there are no bounds to keep.
        public void RecalculateBounds() { }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }

    public sealed class LayoutElement : MonoBehaviour
    {
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// In this stub only the field is set, unlike Unity, which also sends deselect and select
        /// events to the objects involved.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }
    }
}
