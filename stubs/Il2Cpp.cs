// Stand-in for Il2CppInterop and the Il2CppSystem class library: wrapped objects with a native
// pointer, reference arrays, delegate conversion and the IL2CPP List<T> whose _version the
// plugin reads. Plain managed code; no IL2CPP runtime behind it.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private IntPtr _pointer = NextPointer();

        /// <summary>The native object's address: a distinct value per object.</summary>
        public IntPtr Pointer => _pointer;

        /// <summary>Copies made by the engine stand-in get an address of their own.</summary>
        protected void NewPointer() { _pointer = NextPointer(); }

        /// <summary>The object as T when its native class is T or derives from it, else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }

        private static IntPtr NextPointer() { return new IntPtr(Interlocked.Add(ref _nextPointer, 16)); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppObjectBase
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(long length) { _items = new T[length]; }

        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Length => _items.Length;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Turns a managed delegate into the delegate type an IL2CPP API takes.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
        {
            if (@delegate == null) return null;
            return (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        /// <summary>Goes up on every change, as the IL2CPP class library's list does.</summary>
        public int _version;

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) { _items.Add(item); _version++; }
        public void Clear() { _items.Clear(); _version++; }
    }
}
