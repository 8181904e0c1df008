// Stand-in for Il2CppInterop (the IL2CPP interop layer BepInEx uses): no IL2CPP runtime exists here.
// Every "game object" is a managed object with a stable, unique, non-zero Pointer; TryCast is a
// plain type test; the raw field and array calls answer "no such field", so raw memory readers refuse.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>Zero hands out a fresh pointer; any other value is kept as the object's pointer.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref _next, 0x10);
        }

        public IntPtr Pointer { get; }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        private readonly T[] _items;

        public Il2CppStructArray(T[] items) => _items = items;

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.For(typeof(T));
    }

    /// <summary>The IL2CPP runtime's reflection calls. Nothing runs under IL2CPP here, so no field is found.</summary>
    public static class IL2CPP
    {
        public static IntPtr GetIl2CppField(IntPtr klass, string fieldName) => IntPtr.Zero;

        public static uint il2cpp_field_get_offset(IntPtr field) => 0;

        public static int il2cpp_array_element_size(IntPtr arrayClass) => 0;

        public static IntPtr il2cpp_class_get_element_class(IntPtr arrayClass) => IntPtr.Zero;

        public static IntPtr il2cpp_object_get_class(IntPtr obj) => IntPtr.Zero;
    }

    /// <summary>The IL2CPP class of a type; none here.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IntPtr.Zero;
    }
}
