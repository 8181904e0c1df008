/*
 * Finds where a game dictionary class keeps its entry array and count by asking IL2CPP for field
 * offsets, and refuses to build a reader when either offset is not positive. IsEntryArray checks
 * an array class against the expected entry layout: each element is EntrySize bytes, with key
 * KeyAt bytes and value ValueAt bytes past hashCode.
 */
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace StorageHub.Adapters;

// A game dictionary read through its internal entry array, with the layout of that array checked by its fields' offsets.
internal sealed class RawDictionary
{
    /// <summary>
    /// Example: each element is 24 bytes, with key 8 bytes after hashCode and value 16 bytes after
    /// it.
    /// </summary>
    private const int EntrySize = 24;
    private const int KeyAt = 8;
    private const int ValueAt = 16;
    /// <summary>
    /// An IL2CPP array keeps its class, monitor, bounds and length before the first element.
    /// </summary>
    private const int ArrayDataAt = 4 * 8;
    private const int ArrayLengthAt = 3 * 8;

    private readonly nint _class;
    private readonly int _entriesOffset;
    private readonly int _countOffset;

    private nint _entriesClass;

    private RawDictionary(nint dictionaryClass, int entriesOffset, int countOffset)
    {
        _class = dictionaryClass;
        _entriesOffset = entriesOffset;
        _countOffset = countOffset;
    }

    public static RawDictionary? Learn(nint dictionaryClass)
    {
        if (dictionaryClass == IntPtr.Zero)
        {
            return null;
        }
        var entriesOffset = FieldOffset(dictionaryClass, "_entries");
        var countOffset = FieldOffset(dictionaryClass, "_count");
        // A missing field gives -1, and an offset of 0 is refused as well.
        if (entriesOffset <= 0 || countOffset <= 0)
        {
            return null;
        }
        return new RawDictionary(dictionaryClass, entriesOffset, countOffset);
    }

    /// <summary>
    /// Appends the key and value of every live entry of one dictionary of this class. False when
    /// the dictionary is of another class or its entry array is not laid out as expected; then
    /// nothing is to be trusted, though some entries may have been appended.
    /// </summary>
    public bool TryRead(nint dictionary, List<(long Key, nint Value)> into)
    {
        if (dictionary == IntPtr.Zero || IL2CPP.il2cpp_object_get_class(dictionary) != _class)
        {
            return false;
        }
        var entries = Marshal.ReadIntPtr(dictionary, _entriesOffset);
        var count = Marshal.ReadInt32(dictionary, _countOffset);
        if (count == 0)
        {
            return true;
        }
        if (entries == IntPtr.Zero || count < 0)
        {
            return false;
        }
        // The array's class is checked once; later arrays must be of that same class.
        var arrayClass = IL2CPP.il2cpp_object_get_class(entries);
        if (_entriesClass == IntPtr.Zero && IsEntryArray(arrayClass))
        {
            _entriesClass = arrayClass;
        }
        if (arrayClass != _entriesClass || count > Marshal.ReadInt64(entries, ArrayLengthAt))
        {
            return false;
        }
        for (var i = 0; i < count; i++)
        {
            var entry = entries + ArrayDataAt + i * EntrySize;
            // A removed entry keeps a negative hash code.
            if (Marshal.ReadInt32(entry) >= 0)
            {
                into.Add((Marshal.ReadInt64(entry, KeyAt), Marshal.ReadIntPtr(entry, ValueAt)));
            }
        }
        return true;
    }

    // The element size and the offsets of the element's fields must match the layout this reader expects.
    private static bool IsEntryArray(nint arrayClass)
    {
        if (IL2CPP.il2cpp_array_element_size(arrayClass) != EntrySize)
        {
            return false;
        }
        var elementClass = IL2CPP.il2cpp_class_get_element_class(arrayClass);
        if (elementClass == IntPtr.Zero)
        {
            return false;
        }
        var first = FieldOffset(elementClass, "hashCode");
        // hashCode must sit at 0 or at two pointer sizes, which is 16 in a 64-bit process; key and
        // value are then measured from it.
        if (first != 0 && first != 2 * IntPtr.Size)
        {
            return false;
        }
        return FieldOffset(elementClass, "key") == first + KeyAt
            && FieldOffset(elementClass, "value") == first + ValueAt;
    }

    public static int FieldOffset(nint klass, string name)
    {
        var field = IL2CPP.GetIl2CppField(klass, name);
        // The offset is cast to int, and -1 marks a field the class does not have.
        return field == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
    }
}
