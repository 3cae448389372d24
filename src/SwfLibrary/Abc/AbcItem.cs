/*
 * Shared helpers that read and write ABC tables, whether of IAbcItem entries or of bare u30
 * values. Read builds each entry with its parameterless constructor and lets it parse its own
 * bytes, so entries are consumed strictly one after another. The Counted variants put a count
 * before the entries; the plain ones leave the count to the caller.
 */
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Types;

namespace SwfLibrary.Abc
{
    /// <summary>
    /// One entry of an ABC table.
    /// </summary>
    public interface IAbcItem
    {
        void ReadExternal(BinaryReader input);
        void WriteExternal(BinaryWriter output);
    }

    internal static class AbcItems
    {
        /// <summary>
        /// A count of 0 gives an empty list and reads nothing.
        /// </summary>
        public static List<T> Read<T>(BinaryReader input, int count) where T : IAbcItem, new()
        {
            var items = new List<T>(count);
            for (var i = 0; i < count; i++)
            {
                var item = new T();
                item.ReadExternal(input);
                items.Add(item);
            }
            return items;
        }

        public static List<T> ReadCounted<T>(BinaryReader input) where T : IAbcItem, new()
        {
            return Read<T>(input, (int) Primitives.ReadU32(input));
        }

        public static void Write<T>(BinaryWriter output, List<T> items) where T : IAbcItem
        {
            foreach (var item in items)
            {
                item.WriteExternal(output);
            }
        }

        public static void WriteCounted<T>(BinaryWriter output, List<T> items) where T : IAbcItem
        {
            // The count goes before the entries, the form ReadCounted expects.
            Primitives.WriteU30(output, (uint) items.Count);
            Write(output, items);
        }

        /// <summary>
        /// The count comes from the caller and WriteU30s writes none, so each caller writes its own
        /// count or derives it from another field.
        /// </summary>
        public static List<U30> ReadU30s(BinaryReader input, int count)
        {
            var values = new List<U30>(count);
            for (var i = 0; i < count; i++)
            {
                values.Add(Primitives.ReadU30(input));
            }
            return values;
        }

        public static void WriteU30s(BinaryWriter output, List<U30> values)
        {
            foreach (var value in values)
            {
                Primitives.WriteU30(output, value);
            }
        }
    }
}
