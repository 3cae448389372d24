/*
 * Traits give each entry a name, a kind byte, a body whose form the kind chooses and an optional
 * metadata list. TraitInfo reads the kind byte, picks the body class, and then lets the body read
 * its own fields. Every body type shares TraitBody's read and write contract. TraitIndexBody
 * covers the three kinds stored as a slot id and one index, and each exposes that index under its
 * own property name.
 */
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Types;

namespace SwfLibrary.Abc.Traits
{
    /// <summary>
    /// The low four bits of Kind give the trait kind, the high four its attributes.
    /// </summary>
    public class TraitInfo : IAbcItem
    {
        /// <summary>
        /// Values of the low four bits of Kind.
        /// </summary>
        public const byte KindSlot = 0;
        public const byte KindMethod = 1;
        public const byte KindGetter = 2;
        public const byte KindSetter = 3;
        public const byte KindClass = 4;
        public const byte KindFunction = 5;
        public const byte KindConst = 6;
        /// <summary>
        /// An attribute bit in the high four bits; it is the only one that changes which bytes
        /// follow.
        /// </summary>
        public const byte AttrMetadata = 0x40;

        public U30 Name;
        public byte Kind;
        public TraitBody Body;
        public List<U30> Metadata = new List<U30>();

        public void ReadExternal(BinaryReader input)
        {
            Name = Primitives.ReadU30(input);
            Kind = input.ReadByte();
            // Kind 0x41 has low bits 1, so a TraitMethod body is read, and bit 0x40 is set, so a
            // metadata list follows.
            switch (Kind & 0x0F)
            {
                case KindSlot:
                case KindConst:
                    Body = new TraitSlot();
                    break;
                case KindMethod:
                case KindGetter:
                case KindSetter:
                    Body = new TraitMethod();
                    break;
                case KindClass:
                    Body = new TraitClass();
                    break;
                case KindFunction:
                    Body = new TraitFunction();
                    break;
                default:
                    throw new IOException("Unknown trait kind " + Kind);
            }
            Body.ReadExternal(input);
            if ((Kind & AttrMetadata) != 0)
            {
                // The metadata list comes after the body, as a count followed by metadata indices.
                Metadata = AbcItems.ReadU30s(input, (int) Primitives.ReadU32(input));
            }
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, Name);
            output.Write(Kind);
            // Body must be set before writing; a TraitInfo made with new has none until
            // ReadExternal runs.
            Body.WriteExternal(output);
            if ((Kind & AttrMetadata) != 0)
            {
                Primitives.WriteU30(output, (uint) Metadata.Count);
                AbcItems.WriteU30s(output, Metadata);
            }
        }
    }

    public abstract class TraitBody
    {
        public abstract void ReadExternal(BinaryReader input);
        public abstract void WriteExternal(BinaryWriter output);
    }

    /// <summary>
    /// A slot or const; the value kind is stored only when there is a value index.
    /// </summary>
    public class TraitSlot : TraitBody
    {
        public U30 SlotId;
        public U30 TypeName;
        public U30 VIndex;
        public byte VKind;

        public override void ReadExternal(BinaryReader input)
        {
            SlotId = Primitives.ReadU30(input);
            TypeName = Primitives.ReadU30(input);
            VIndex = Primitives.ReadU30(input);
            // A zero value index means no kind byte is stored, and VKind keeps its default.
            if (VIndex.Value != 0)
            {
                VKind = input.ReadByte();
            }
        }

        public override void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, SlotId);
            Primitives.WriteU30(output, TypeName);
            Primitives.WriteU30(output, VIndex);
            if (VIndex.Value != 0)
            {
                output.Write(VKind);
            }
        }

        /// <summary>
        /// The trait listing in Abc46 prints bodies through this text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("slot {0} type {1}", SlotId, TypeName);
        }
    }

    /// <summary>
    /// The bodies made of a slot or disp id and one table index.
    /// </summary>
    public abstract class TraitIndexBody : TraitBody
    {
        public U30 SlotId;
        /// <summary>
        /// Protected so it is reached only through the subclass properties, which give the index
        /// its meaning.
        /// </summary>
        protected U30 Index;

        public override void ReadExternal(BinaryReader input)
        {
            SlotId = Primitives.ReadU30(input);
            Index = Primitives.ReadU30(input);
        }

        public override void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, SlotId);
            Primitives.WriteU30(output, Index);
        }

        public override string ToString()
        {
            return string.Format("slot {0} index {1}", SlotId, Index);
        }
    }

    public class TraitClass : TraitIndexBody
    {
        /// <summary>
        /// ClassI is the same storage as the protected Index.
        /// </summary>
        public U30 ClassI
        {
            get { return Index; }
            set { Index = value; }
        }
    }

    /// <summary>
    /// A method, getter or setter; its slot id is the disp id.
    /// </summary>
    public class TraitMethod : TraitIndexBody
    {
        public U30 Method
        {
            get { return Index; }
            set { Index = value; }
        }
    }

    public class TraitFunction : TraitIndexBody
    {
        public U30 Function
        {
            get { return Index; }
            set { Index = value; }
        }
    }
}
