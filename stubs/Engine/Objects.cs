// Stand-in for the engine's object model: objects, game objects, components and the messages the
// engine sends them. The engine cannot be had here; Engine.RunFrame is the host's call that runs
// one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    /// <summary>
    /// Objects live in one list, and game objects hold their components and form a tree through
    /// transforms. Engine sends Awake, OnEnable, OnDisable and Update by reflection as activity
    /// changes and frames run.
    /// </summary>
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private string _name = "";
        internal bool Destroyed;

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// In this stub destruction happens at once, unlike Unity, which destroys the object at the
        /// end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            switch (original)
            {
                case GameObject go: return (T)(Object)Engine.Copy(go, out _);
                case Component c:
                    Engine.Copy(c.gameObject, out var map);
                    return (T)map[c];
                case Mesh mesh: return (T)(Object)mesh.Copy();
                // In this stub only game objects, components and meshes can be copied, while
                // Unity's Instantiate accepts any object.
                default: throw new NotSupportedException("Instantiate of " + original?.GetType());
            }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            Engine.Change(this, () => _activeSelf = value);
        }

        internal void SetActiveQuietly(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Engine.Create(type);
            Attach(component);
            if (activeInHierarchy) Engine.Wake(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform replacement)
            {
                // A RectTransform takes the place of the plain Transform, with its parent and children.
                var old = transform;
                if (old != null)
                {
                    replacement.MoveFrom(old);
                    Components[Components.IndexOf(old)] = replacement;
                    old.DestroyNow();
                }
                else Components.Add(replacement);
                transform = replacement;
                return;
            }
            Components.Add(component);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (c is T found && !c.Destroyed) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            foreach (var go in Engine.Subtree(this))
                if (includeInactive || go.activeInHierarchy)
                    found.AddRange(go.Components.OfType<T>());
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            // OnDestroy is never sent in this stub, unlike Unity, which sends it to each behaviour
            // of a destroyed object.
            var subtree = Engine.Subtree(this).ToList();
            foreach (var go in subtree)
                if (go.activeInHierarchy)
                    foreach (var c in go.Components.ToArray()) Engine.Send(c, "OnDisable");
            transform.SetParentQuietly(null);
            foreach (var go in subtree)
            {
                foreach (var c in go.Components) c.Destroyed = true;
                foreach (var c in go.Components) Live.Remove(c);
                go.Destroyed = true;
                Live.Remove(go);
            }
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (gameObject.activeInHierarchy) Engine.Send(this, "OnDisable");
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>
    /// In this stub Behaviour has no enabled flag, so a component cannot be switched off apart from
    /// its game object, as it can in Unity.
    /// </summary>
    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Vector3 localPosition { get; set; }
        public Vector3 position => _parent == null ? localPosition : _parent.position + localPosition;
        internal IReadOnlyList<Transform> Children => _children;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == _parent) return;
            // In this stub worldPositionStays is ignored and localPosition is kept, so the world
            // position moves. Unity by default adjusts localPosition to keep the world position.
            Engine.Change(gameObject, () => SetParentQuietly(newParent));
        }

        internal void SetParentQuietly(Transform newParent)
        {
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
        }

        internal void MoveFrom(Transform old)
        {
            localPosition = old.localPosition;
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var child in old._children) { child._parent = this; _children.Add(child); }
            old._children.Clear();
            old._parent = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    // The host's side of the engine: the frame loop and the messages components get.
    public static class Engine
    {
        // One frame: the frame counter advances, then every active behaviour gets Update.
        public static void RunFrame()
        {
            Time.frameCount++;
            // Start and LateUpdate are never sent in this stub, unlike Unity, which sends Start
            // before a behaviour's first Update.
            foreach (var c in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (!c.Destroyed && c.gameObject.activeInHierarchy) Send(c, "Update");
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform.Children.ToArray())
                foreach (var go in Subtree(child.gameObject)) yield return go;
        }

        // Applies a change to the hierarchy, then tells each component whose object became
        // active or inactive in the hierarchy.
        internal static void Change(GameObject root, Action change)
        {
            var subtree = Subtree(root).ToList();
            var before = subtree.Select(go => go.activeInHierarchy).ToList();
            change();
            for (int i = 0; i < subtree.Count; i++)
            {
                bool now = subtree[i].activeInHierarchy;
                if (now == before[i]) continue;
                foreach (var c in subtree[i].Components.ToArray())
                    if (now) Wake(c); else Send(c, "OnDisable");
            }
        }

        internal static void Wake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.Awoken)
            {
                mb.Awoken = true;
                Send(c, "Awake");
            }
            Send(c, "OnEnable");
        }

        internal static void Send(Component c, string message)
        {
            if (c.Destroyed) return;
            var method = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (method == null) return;
            // As in the engine, an exception in a message is logged and the frame goes on.
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :Engine] {message} of {c.GetType().Name}: {e.InnerException}"); }
        }

        // Injected types are created through their pointer constructor, and only once registered.
        internal static Component Create(Type type)
        {
            var injected = type.GetConstructor(new[] { typeof(IntPtr) });
            if (injected != null && type.GetConstructor(Type.EmptyTypes) == null)
            {
                if (!ClassInjector.IsRegistered(type))
                    throw new InvalidOperationException(type + " is not registered in Il2Cpp");
                return (Component)injected.Invoke(new object[] { Il2CppObjectBase.NewPointer() });
            }
            return (Component)Activator.CreateInstance(type);
        }

        // Copies a game object with its children and components; references inside the copied
        // tree point at the copies.
        internal static GameObject Copy(GameObject original, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(original, null, map);
            foreach (var pair in map)
                if (pair.Key is Component from && from is not Transform)
                    CopyFields(from, (Component)pair.Value, map);
            if (copy.activeInHierarchy)
                foreach (var go in Subtree(copy).ToList())
                    if (go.activeInHierarchy)
                        foreach (var c in go.Components.ToArray()) Wake(c);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name) { hideFlags = original.hideFlags };
            copy.SetActiveQuietly(original.activeSelf);
            map[original] = copy;
            foreach (var c in original.Components)
            {
                if (c is Transform t)
                {
                    if (t is RectTransform) copy.Attach(new RectTransform());
                    copy.transform.localPosition = t.localPosition;
                    map[t] = copy.transform;
                    continue;
                }
                var made = Create(c.GetType());
                copy.Attach(made);
                map[c] = made;
            }
            copy.transform.SetParentQuietly(parent);
            foreach (var child in original.transform.Children)
                CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, private ones too, unlike Unity's Instantiate,
            // which copies only serialized fields.
            for (var type = from.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (type == typeof(MonoBehaviour)) continue;
                    var value = field.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) value = mapped;
                    field.SetValue(to, value);
                }
        }
    }
}
