/*
 * Entries of the instance, class, script and method-body tables, plus the exception handlers
 * inside a method body. Each type reads its fields in stored order and writes them back in the
 * same order, so a read followed by a write reproduces the entry. Fields that may be absent are
 * governed by a flag or count, and the writer tests the same condition as the reader. InstanceInfo
 * and ClassInfo expose their traits through IHasTraits, and ScriptInfo reuses ClassInfo's layout.
 */
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Abc.Traits;
using SwfLibrary.Types;
using SwfLibrary.Utils;

namespace SwfLibrary.Abc
{
    public class InstanceInfo : IAbcItem, IHasTraits
    {
        /// <summary>
        /// Bits of Flags; of these only FLAG_protectedNs changes which bytes follow.
        /// </summary>
        public const byte FLAG_sealed = 0x01;
        public const byte FLAG_final = 0x02;
        public const byte FLAG_interface = 0x04;
        public const byte FLAG_protectedNs = 0x08;

        /// <summary>
        /// Name and SuperName are multiname-table indices, resolved that way when the block is
        /// printed.
        /// </summary>
        public U30 Name;
        public U30 SuperName;
        public byte Flags;
        /// <summary>
        /// Present only when FLAG_protectedNs is set; otherwise it keeps its default and is not
        /// written.
        /// </summary>
        public U30 ProtectedNs;
        public List<U30> Interfaces = new List<U30>();
        public U30 IInit;

        public List<TraitInfo> Traits { get; set; }

        public InstanceInfo()
        {
            Traits = new List<TraitInfo>();
        }

        public void ReadExternal(BinaryReader input)
        {
            Name = Primitives.ReadU30(input);
            SuperName = Primitives.ReadU30(input);
            Flags = input.ReadByte();
            // Flags 0x09 has the sealed and protectedNs bits set, so a ProtectedNs index follows.
            if ((Flags & FLAG_protectedNs) != 0)
            {
                ProtectedNs = Primitives.ReadU30(input);
            }
            // The interface list is a count followed by that many multiname indices.
            Interfaces = AbcItems.ReadU30s(input, (int) Primitives.ReadU32(input));
            IInit = Primitives.ReadU30(input);
            Traits = AbcItems.ReadCounted<TraitInfo>(input);
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, Name);
            Primitives.WriteU30(output, SuperName);
            output.Write(Flags);
            if ((Flags & FLAG_protectedNs) != 0)
            {
                Primitives.WriteU30(output, ProtectedNs);
            }
            // WriteU30s writes no count, so the list's count is written here first.
            Primitives.WriteU30(output, (uint) Interfaces.Count);
            AbcItems.WriteU30s(output, Interfaces);
            Primitives.WriteU30(output, IInit);
            AbcItems.WriteCounted(output, Traits);
        }
    }

    /// <summary>
    /// The static half of a class, and the base of ScriptInfo, which has the same form.
    /// </summary>
    public class ClassInfo : IAbcItem, IHasTraits
    {
        public U30 CInit;

        public List<TraitInfo> Traits { get; set; }

        public ClassInfo()
        {
            Traits = new List<TraitInfo>();
        }

        public void ReadExternal(BinaryReader input)
        {
            CInit = Primitives.ReadU30(input);
            Traits = AbcItems.ReadCounted<TraitInfo>(input);
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, CInit);
            AbcItems.WriteCounted(output, Traits);
        }
    }

    public class ScriptInfo : ClassInfo
    {
        /// <summary>
        /// Init is the same storage as CInit, so setting either changes both.
        /// </summary>
        public U30 Init
        {
            get { return CInit; }
            set { CInit = value; }
        }
    }

    public class MethodBodyInfo : IAbcItem
    {
        public U30 Method;
        public U30 MaxStack;
        public U30 LocalCount;
        public U30 InitScopeDepth;
        public U30 MaxScopeDepth;
        public byte[] Code = new byte[0];
        public List<ExceptionInfo> Exceptions = new List<ExceptionInfo>();
        public List<TraitInfo> Traits = new List<TraitInfo>();

        public void ReadExternal(BinaryReader input)
        {
            Method = Primitives.ReadU30(input);
            MaxStack = Primitives.ReadU30(input);
            LocalCount = Primitives.ReadU30(input);
            InitScopeDepth = Primitives.ReadU30(input);
            MaxScopeDepth = Primitives.ReadU30(input);
            // The code is stored as a length followed by raw bytes; it is kept unparsed.
            Code = input.ReadBytes((int) Primitives.ReadU32(input));
            Exceptions = AbcItems.ReadCounted<ExceptionInfo>(input);
            Traits = AbcItems.ReadCounted<TraitInfo>(input);
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, Method);
            Primitives.WriteU30(output, MaxStack);
            Primitives.WriteU30(output, LocalCount);
            Primitives.WriteU30(output, InitScopeDepth);
            Primitives.WriteU30(output, MaxScopeDepth);
            // The length prefix is taken from Code.Length, so replacing Code keeps the two
            // consistent.
            Primitives.WriteU30(output, (uint) Code.Length);
            output.Write(Code);
            AbcItems.WriteCounted(output, Exceptions);
            AbcItems.WriteCounted(output, Traits);
        }
    }

    /// <summary>
    /// A handler: the code range From to To, the handler's start, the caught type and the name of
    /// the catch variable.
    /// </summary>
    public class ExceptionInfo : IAbcItem
    {
        public U30 From;
        public U30 To;
        public U30 Target;
        public U30 ExceptionType;
        public U30 VariableName;

        public void ReadExternal(BinaryReader input)
        {
            From = Primitives.ReadU30(input);
            To = Primitives.ReadU30(input);
            Target = Primitives.ReadU30(input);
            ExceptionType = Primitives.ReadU30(input);
            VariableName = Primitives.ReadU30(input);
        }

        public void WriteExternal(BinaryWriter output)
        {
            Primitives.WriteU30(output, From);
            Primitives.WriteU30(output, To);
            Primitives.WriteU30(output, Target);
            Primitives.WriteU30(output, ExceptionType);
            Primitives.WriteU30(output, VariableName);
        }
    }
}
