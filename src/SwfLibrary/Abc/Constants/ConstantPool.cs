/*
 * Holds the constant tables of an ABC block in stored order: ints, uints, doubles, strings,
 * namespaces, namespace sets and multinames. ReadCount and WriteCount translate between the stored
 * count, which counts the implicit entry, and the number of entries actually stored. The reader
 * adds a placeholder at index 0 before each table's entries, and the writer skips it.
 * MultinameInfo's stored layout depends on its kind byte, and NamespaceInfo's kind constants are
 * the ones NameUtil turns into words.
 */
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Types;

namespace SwfLibrary.Abc.Constants
{
    /// <summary>
    /// Every table keeps the format's implicit entry 0, so the bytecode's indices are list indices.
    /// A table with only that entry is written with the count 0.
    /// </summary>
    public class ConstantPool : IAbcItem
    {
        public List<int> IntTable = new List<int> { 0 };
        public List<uint> UIntTable = new List<uint> { 0 };
        /// <summary>
        /// NaN is only the placeholder for the implicit entry 0; it is never written.
        /// </summary>
        public List<double> DoubleTable = new List<double> { double.NaN };
        public List<StringInfo> StringTable = new List<StringInfo> { new StringInfo() };
        public List<NamespaceInfo> NamespaceTable = new List<NamespaceInfo> { new NamespaceInfo() };
        public List<NsSetInfo> NsSetTable = new List<NsSetInfo> { new NsSetInfo() };
        public List<MultinameInfo> MultinameTable = new List<MultinameInfo> { new MultinameInfo() };

        public void ReadExternal(BinaryReader input)
        {
            // Each table is reset to just its placeholder, so reading again replaces the old
            // contents instead of appending.
            IntTable = new List<int> { 0 };
            for (var i = ReadCount(input); i > 0; i--)
            {
                IntTable.Add(Primitives.ReadS32(input));
            }
            UIntTable = new List<uint> { 0 };
            for (var i = ReadCount(input); i > 0; i--)
            {
                UIntTable.Add(Primitives.ReadU32(input));
            }
            DoubleTable = new List<double> { double.NaN };
            for (var i = ReadCount(input); i > 0; i--)
            {
                DoubleTable.Add(Primitives.ReadD64(input));
            }
            StringTable = ReadTable<StringInfo>(input);
            NamespaceTable = ReadTable<NamespaceInfo>(input);
            NsSetTable = ReadTable<NsSetInfo>(input);
            MultinameTable = ReadTable<MultinameInfo>(input);
        }

        /// <summary>
        /// The stored count includes the implicit entry: 5 reads 4 values and the list ends with 5
        /// elements, while 0 and 1 both read nothing.
        /// </summary>
        private static int ReadCount(BinaryReader input)
        {
            var count = (int) Primitives.ReadU32(input);
            return count > 0 ? count - 1 : 0;
        }

        private static List<T> ReadTable<T>(BinaryReader input) where T : IAbcItem, new()
        {
            // The placeholder is made with new T() and not read from the stream.
            var table = new List<T> { new T() };
            table.AddRange(AbcItems.Read<T>(input, ReadCount(input)));
            return table;
        }

        public void WriteExternal(BinaryWriter output)
        {
            WriteCount(output, IntTable.Count);
            for (var i = 1; i < IntTable.Count; i++)
            {
                Primitives.WriteS32(output, IntTable[i]);
            }
            WriteCount(output, UIntTable.Count);
            for (var i = 1; i < UIntTable.Count; i++)
            {
                Primitives.WriteU32(output, UIntTable[i]);
            }
            WriteCount(output, DoubleTable.Count);
            for (var i = 1; i < DoubleTable.Count; i++)
            {
                Primitives.WriteD64(output, DoubleTable[i]);
            }
            WriteTable(output, StringTable);
            WriteTable(output, NamespaceTable);
            WriteTable(output, NsSetTable);
            WriteTable(output, MultinameTable);
        }

        /// <summary>
        /// The inverse of ReadCount: a list holding only the placeholder writes 0, and a list of 4
        /// writes 4.
        /// </summary>
        private static void WriteCount(BinaryWriter output, int count)
        {
            Primitives.WriteU30(output, (uint) (count > 1 ? count : 0));
        }

        private static void WriteTable<T>(BinaryWriter output, List<T> table) where T : IAbcItem
        {
            WriteCount(output, table.Count);
            // GetRange skips the placeholder; an empty list makes GetRange throw, so every table
            // needs at least its entry 0.
            AbcItems.Write(output, table.GetRange(1, table.Count - 1));
        }
    }

    public class StringInfo : IAbcItem
    {
        public string Value = string.Empty;

        public void ReadExternal(BinaryReader input)
        {
            Value = Primitives.ReadString(input);
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteString(output, Value);
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public class NamespaceInfo : IAbcItem
    {
        /// <summary>
        /// Namespace kind bytes; NameUtil.GetKindWord maps them to words.
        /// </summary>
        public const byte Namespace = 0x08;
        public const byte PackageNamespace = 0x16;
        public const byte PackageInternalNs = 0x17;
        public const byte ProtectedNamespace = 0x18;
        public const byte ExplicitNamespace = 0x19;
        public const byte StaticProtectedNs = 0x1A;
        public const byte PrivateNs = 0x05;

        public byte Kind;
        /// <summary>
        /// Index into the string table.
        /// </summary>
        public U30 Name;

        public void ReadExternal(BinaryReader input)
        {
            Kind = input.ReadByte();
            Name = Primitives.ReadU30(input);
        }

        public void WriteExternal(BinaryWriter output)
        {
            output.Write(Kind);
            Primitives.WriteU30(output, Name);
        }
    }

    public class NsSetInfo : IAbcItem
    {
        public List<U30> Namespaces = new List<U30>();

        public void ReadExternal(BinaryReader input)
        {
            // A count followed by that many namespace indices.
            Namespaces = AbcItems.ReadU30s(input, (int) Primitives.ReadU32(input));
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, (uint) Namespaces.Count);
            AbcItems.WriteU30s(output, Namespaces);
        }
    }

    /// <summary>
    /// Data holds the kind's u30 fields in the order they are stored: a QName's namespace and
    /// name, a Multiname's name and namespace set, a TypeName's base, parameter count and
    /// parameters.
    /// </summary>
    public class MultinameInfo : IAbcItem
    {
        public enum Kinds : byte
        {
            QName = 0x07,
            QNameA = 0x0D,
            RTQName = 0x0F,
            RTQNameA = 0x10,
            RTQNameL = 0x11,
            RTQNameLA = 0x12,
            Multiname = 0x09,
            MultinameA = 0x0E,
            MultinameL = 0x1B,
            MultinameLA = 0x1C,
            TypeName = 0x1D
        }

        /// <summary>
        /// Kept as a raw byte and cast to Kinds only to choose the layout, so the value is written
        /// back unchanged.
        /// </summary>
        public byte Kind;
        public List<U30> Data = new List<U30>();

        public void ReadExternal(BinaryReader input)
        {
            Kind = input.ReadByte();
            int count;
            // Each kind fixes how many u30 fields follow: a QName has 2 (namespace and name), an
            // RTQName 1, and an RTQNameL none.
            switch ((Kinds) Kind)
            {
                case Kinds.QName:
                case Kinds.QNameA:
                case Kinds.Multiname:
                case Kinds.MultinameA:
                    count = 2;
                    break;
                case Kinds.RTQName:
                case Kinds.RTQNameA:
                case Kinds.MultinameL:
                case Kinds.MultinameLA:
                    count = 1;
                    break;
                case Kinds.RTQNameL:
                case Kinds.RTQNameLA:
                    count = 0;
                    break;
                case Kinds.TypeName:
                    // A TypeName's count lives in its own data: if Data[1] is 2, two parameter
                    // indices follow and Data ends with 4 entries.
                    Data = AbcItems.ReadU30s(input, 2);
                    Data.AddRange(AbcItems.ReadU30s(input, (int) Data[1].Value));
                    return;
                default:
                    // An unknown kind cannot be sized, so reading stops with an IOException.
                    throw new IOException("Unknown multiname kind " + Kind);
            }
            Data = AbcItems.ReadU30s(input, count);
        }

        public void WriteExternal(BinaryWriter output)
        {
            output.Write(Kind);
            // Data is written with no count, so its length must match what the kind's reader
            // expects.
            AbcItems.WriteU30s(output, Data);
        }
    }
}
