/*
 * Stand-in for Il2CppInterop, the plugin host's bridge to the game's IL2CPP runtime, and for the
 * IL2CPP corlib proxies (Il2CppSystem). Here every "native" object is a plain managed object: its
 * Pointer is a number handed out once per object, a cast is a managed cast, and an IL2CPP string
 * is a managed string kept in a table under its pointer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        internal static long next;
        public IntPtr Pointer { get; }
        public Il2CppObjectBase() => Pointer = new IntPtr(Interlocked.Increment(ref next));
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;
        /// <summary>Null when the object is not a T.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        static readonly ConcurrentDictionary<IntPtr, string> strings = new();
        public static IntPtr ManagedStringToIl2Cpp(string s)
        {
            var p = new IntPtr(Interlocked.Increment(ref InteropTypes.Il2CppObjectBase.next));
            strings[p] = s;
            return p;
        }
        public static string Il2CppStringToManaged(IntPtr p) => strings.TryGetValue(p, out var s) ? s : null;
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppObjectBase, IEnumerable<T> where T : Il2CppObjectBase
    {
        readonly T[] items;
        public Il2CppReferenceArray(long size) => items = new T[size];
        public Il2CppReferenceArray(T[] array) => items = array;
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        public readonly T[] Items;
        public Il2CppStructArray(T[] array) => Items = array;
        public static implicit operator Il2CppStructArray<T>(T[] a) => new(a);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type : Object
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) => Managed = managed;
        public string FullName => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T item) => items.Add(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
