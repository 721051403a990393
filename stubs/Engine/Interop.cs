// Stand-in for the Il2Cpp interop layer (Il2CppInterop and the Il2CppSystem types it wraps).
// It cannot be had here; this keeps the members that the plug-in calls, on plain .NET objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Pointers, arrays, class registration, delegates and a few Il2CppSystem types, all backed by
    /// managed objects and arrays.
    /// </summary>
    public abstract class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        // Every object gets its own address, as a native object would.
        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 16));

        public IntPtr Pointer { get; }

        protected Il2CppObjectBase() => Pointer = NewPointer();
        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;
        protected Il2CppArrayBase(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();
        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.Contains(typeof(T));
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
        internal static bool IsRegistered(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        // The native delegate types take the managed delegate they wrap.
        public static T ConvertDelegate<T>(Delegate managed) where T : InteropTypes.Il2CppObjectBase
            => (T)Activator.CreateInstance(typeof(T), managed);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(System.IntPtr pointer) : base(pointer) { }
    }

    public sealed class String : Object
    {
        private readonly string _value;
        private String(string value) => _value = value;
        public static implicit operator String(string value) => value == null ? null : new String(value);
        public override string ToString() => _value;
    }

    public class Action : Object
    {
        private readonly System.Action _managed;
        public Action(System.Action managed) => _managed = managed;
        public void Invoke() => _managed();
    }

    public class FormattableString : Object
    {
        public string Format { get; }
        private readonly Object[] _arguments;
        internal FormattableString(string format, Object[] arguments) { Format = format; _arguments = arguments; }
        /// <summary>
        /// Each argument is turned into a string first and formatted with the invariant culture, so
        /// a specifier such as {0:0.0} has no effect. The .NET FormattableString.ToString uses the
        /// current culture and each argument's own format.
        /// </summary>
        public override string ToString()
            => string.Format(System.Globalization.CultureInfo.InvariantCulture, Format,
                System.Array.ConvertAll(_arguments, a => (object)a?.ToString()));
    }
}

namespace Il2CppSystem.Runtime.CompilerServices
{
    public static class FormattableStringFactory
    {
        public static FormattableString Create(string format,
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> arguments)
        {
            var copy = new Object[arguments?.Length ?? 0];
            for (int i = 0; i < copy.Length; i++) copy[i] = arguments[i];
            return new FormattableString(format, copy);
        }
    }
}
