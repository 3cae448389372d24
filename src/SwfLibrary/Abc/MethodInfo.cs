/*
 * Entries of the method-signature and metadata tables, each read and written field by field in
 * stored order. Neither parameter list of a method carries its own count; both take their length
 * from ParameterCount. The metadata keys and values share one stored count.
 */
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Types;

namespace SwfLibrary.Abc
{
    /// <summary>
    /// A method signature; the optional values and parameter names are stored only when Flags
    /// says so.
    /// </summary>
    public class MethodInfo : IAbcItem
    {
        /// <summary>
        /// Flags 0x88 has both bits set, so the optional values and then the parameter names follow
        /// the flag byte.
        /// </summary>
        public const byte FLAG_hasOptional = 0x08;
        public const byte FLAG_hasParamNames = 0x80;

        public U30 ParameterCount;
        public U30 ReturnType;
        public List<U30> ParameterTypes = new List<U30>();
        public U30 Name;
        public byte Flags;
        public List<U30> OptionValues = new List<U30>();
        public List<byte> OptionKinds = new List<byte>();
        public List<U30> ParameterNames = new List<U30>();

        public void ReadExternal(BinaryReader input)
        {
            ParameterCount = Primitives.ReadU30(input);
            ReturnType = Primitives.ReadU30(input);
            // The type list has no count of its own; ParameterCount gives its length.
            ParameterTypes = AbcItems.ReadU30s(input, (int) ParameterCount);
            Name = Primitives.ReadU30(input);
            Flags = input.ReadByte();
            if ((Flags & FLAG_hasOptional) != 0)
            {
                // The optional entries are stored as pairs, a value index and then its kind byte,
                // not as two separate lists.
                for (var i = (int) Primitives.ReadU32(input); i > 0; i--)
                {
                    OptionValues.Add(Primitives.ReadU30(input));
                    OptionKinds.Add(input.ReadByte());
                }
            }
            if ((Flags & FLAG_hasParamNames) != 0)
            {
                // One name index per parameter, again counted by ParameterCount.
                ParameterNames = AbcItems.ReadU30s(input, (int) ParameterCount);
            }
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, ParameterCount);
            Primitives.WriteU30(output, ReturnType);
            // Written without a count, so ParameterTypes must hold exactly ParameterCount entries
            // to read back correctly.
            AbcItems.WriteU30s(output, ParameterTypes);
            Primitives.WriteU30(output, Name);
            output.Write(Flags);
            if ((Flags & FLAG_hasOptional) != 0)
            {
                // OptionKinds must have at least as many entries as OptionValues; each pair is
                // written together.
                Primitives.WriteU30(output, (uint) OptionValues.Count);
                for (var i = 0; i < OptionValues.Count; i++)
                {
                    Primitives.WriteU30(output, OptionValues[i]);
                    output.Write(OptionKinds[i]);
                }
            }
            if ((Flags & FLAG_hasParamNames) != 0)
            {
                // ParameterNames must hold ParameterCount entries, since no count is written.
                AbcItems.WriteU30s(output, ParameterNames);
            }
        }
    }

    /// <summary>
    /// A metadata entry: its name and key and value string indices.
    /// </summary>
    public class MetadataInfo : IAbcItem
    {
        public U30 Name;
        public List<U30> Keys = new List<U30>();
        public List<U30> Values = new List<U30>();

        public void ReadExternal(BinaryReader input)
        {
            Name = Primitives.ReadU30(input);
            // One count gives the length of both the key and the value lists.
            var count = (int) Primitives.ReadU32(input);
            Keys = AbcItems.ReadU30s(input, count);
            Values = AbcItems.ReadU30s(input, count);
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, Name);
            // Only the key count is written, so Values must be as long as Keys.
            Primitives.WriteU30(output, (uint) Keys.Count);
            AbcItems.WriteU30s(output, Keys);
            AbcItems.WriteU30s(output, Values);
        }
    }
}
