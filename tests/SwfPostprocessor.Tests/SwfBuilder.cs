/*
 * Builds ABC and SWF bytes for the tests. CodeWriter appends opcodes to a stream, remembers named
 * positions and leaves three-byte placeholders for branch and switch offsets; ToArray patches them
 * once every mark is known, so forward targets work. AbcBuilder fills an Abc46 model, reusing
 * string, namespace and multiname entries it already holds, and adds instance, class and script
 * records together for each class. SwfBuilder wraps such a model and raw tag bodies into an
 * uncompressed SWF file. The assembly attribute runs tests one at a time, since several call
 * static members such as Program.InitUtils and Primitives.ResetBuffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Constants;
using SwfLibrary.Abc.Traits;
using SwfLibrary.Types;
using SwfLibrary.Types.Header;
using SwfPostprocessor.CydaTo.Translation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwfPostprocessor.Tests
{
    /// <summary>
    /// Writes method bytecode by hand; branch and switch offsets are filled in from the marks.
    /// </summary>
    public class CodeWriter
    {
        private readonly MemoryStream _code = new MemoryStream();
        private readonly BinaryWriter _writer;
        private readonly Dictionary<string, int> _marks = new Dictionary<string, int>();
        /// <summary>
        /// Each entry holds the position of a placeholder, the position its offset is measured
        /// from, and the mark it points to.
        /// </summary>
        private readonly List<Tuple<int, int, string>> _offsets = new List<Tuple<int, int, string>>();

        public CodeWriter()
        {
            _writer = new BinaryWriter(_code);
        }

        /// <summary>
        /// A mark never set throws, as the dictionary lookup does.
        /// </summary>
        public int this[string mark]
        {
            get { return _marks[mark]; }
        }

        /// <summary>
        /// Every operand is written as a U30, so an op with a raw byte operand needs its own
        /// method, as pushbyte has.
        /// </summary>
        public CodeWriter Emit(Op op, params int[] operands)
        {
            _writer.Write((byte)op);
            foreach (var operand in operands)
            {
                Primitives.WriteU30(_writer, (uint)operand);
            }
            return this;
        }

        public CodeWriter PushByte(byte value)
        {
            _writer.Write((byte)Op.PushByte);
            _writer.Write(value);
            return this;
        }

        /// <summary>
        /// Records the current position. Reusing a name moves the mark, and ToArray uses the last
        /// one.
        /// </summary>
        public CodeWriter Mark(string mark)
        {
            _marks[mark] = (int)_code.Position;
            return this;
        }

        /// <summary>
        /// A branch, whose offset counts from the end of its operand.
        /// </summary>
        public CodeWriter Branch(Op op, string target)
        {
            _writer.Write((byte)op);
            // The origin is the position after the opcode plus the three offset bytes. Example: an
            // iftrue at offset 2 has origin 6, so a target marked at 6 gets offset 0 and one
            // marked at 1 gets -5.
            AddOffset((int)_code.Position + 3, target);
            return this;
        }

        /// <summary>
        /// A lookupswitch, whose offsets count from its opcode.
        /// </summary>
        public CodeWriter Switch(string defaultTarget, params string[] caseTargets)
        {
            var origin = (int)_code.Position;
            _writer.Write((byte)Op.LookupSwitch);
            AddOffset(origin, defaultTarget);
            // The count written is one less than the number of case offsets that follow, so two
            // cases give 1.
            Primitives.WriteU30(_writer, (uint)(caseTargets.Length - 1));
            foreach (var target in caseTargets)
            {
                AddOffset(origin, target);
            }
            return this;
        }

        private void AddOffset(int origin, string target)
        {
            _offsets.Add(Tuple.Create((int)_code.Position, origin, target));
            // Zero holds the place until ToArray writes the real value.
            Primitives.WriteS24(_writer, 0);
        }

        public byte[] ToArray()
        {
            // Patching works on the array copy, so the stream stays unpatched and every call
            // patches afresh.
            var code = _code.ToArray();
            foreach (var offset in _offsets)
            {
                // The offset is written as 24-bit little-endian two's complement, so -5 becomes FB
                // FF FF. A mark still missing at this point throws.
                var value = _marks[offset.Item3] - offset.Item2;
                code[offset.Item1] = (byte)value;
                code[offset.Item1 + 1] = (byte)(value >> 8);
                code[offset.Item1 + 2] = (byte)(value >> 16);
            }
            return code;
        }
    }

    /// <summary>
    /// Builds an ABC block through the library's model, adding each constant once.
    /// </summary>
    public class AbcBuilder
    {
        public readonly Abc46 Abc = new Abc46 { Name = "frame1" };

        public int String(string value)
        {
            var table = Abc.ConstantPool.StringTable;
            // The search starts at 1 and skips entry 0, so a found index is at least 1. The table
            // must already hold entry 0.
            var index = table.FindIndex(1, s => s.Value == value);
            if (index > 0)
            {
                return index;
            }
            table.Add(new StringInfo { Value = value });
            return table.Count - 1;
        }

        public int QName(string ns, string name, byte nsKind = NamespaceInfo.PackageNamespace)
        {
            var pool = Abc.ConstantPool;
            var nsName = (uint)String(ns);
            // Namespaces match on kind and name together, so the same name in a private and in a
            // package namespace gives two entries.
            var nsIndex = pool.NamespaceTable.FindIndex(1, n => n.Kind == nsKind && n.Name.Value == nsName);
            if (nsIndex < 0)
            {
                pool.NamespaceTable.Add(new NamespaceInfo { Kind = nsKind, Name = (U30)nsName });
                nsIndex = pool.NamespaceTable.Count - 1;
            }
            var nameIndex = (uint)String(name);
            // A QName is reused only when both its namespace and name indexes match; entries of
            // other multiname kinds never match.
            var index = pool.MultinameTable.FindIndex(1, m => m.Kind == (byte)MultinameInfo.Kinds.QName
                && m.Data[0].Value == nsIndex && m.Data[1].Value == nameIndex);
            if (index > 0)
            {
                return index;
            }
            pool.MultinameTable.Add(new MultinameInfo
            {
                Kind = (byte)MultinameInfo.Kinds.QName,
                Data = new List<U30> { (U30)(uint)nsIndex, (U30)nameIndex }
            });
            return pool.MultinameTable.Count - 1;
        }

        public int Method(string name = "")
        {
            // The name goes through String, so methods with equal names share one string entry.
            Abc.Methods.Add(new MethodInfo { Name = (U30)(uint)String(name) });
            return Abc.Methods.Count - 1;
        }

        public MethodBodyInfo Body(int method, byte[] code, int maxStack = 0, int localCount = 1, int initScope = 0)
        {
            // By default MaxScopeDepth allows one pushscope above the initial depth.
            var body = new MethodBodyInfo
            {
                Method = (U30)(uint)method,
                MaxStack = (U30)(uint)maxStack,
                LocalCount = (U30)(uint)localCount,
                InitScopeDepth = (U30)(uint)initScope,
                MaxScopeDepth = (U30)(uint)(initScope + 1),
                Code = code
            };
            Abc.MethodBodies.Add(body);
            return body;
        }

        public static TraitInfo Trait(int name, byte kind, TraitBody body)
        {
            return new TraitInfo { Name = (U30)(uint)name, Kind = kind, Body = body };
        }

        /// <summary>
        /// A class with an empty constructor and static initializer and the given instance
        /// methods, and a script whose init does nothing and that holds the class.
        /// </summary>
        public void Class(string name, byte flags, params Tuple<string, int>[] methods)
        {
            // Taken before the add, this equals the index the new ClassInfo gets. Instances and
            // Classes are appended together so their indexes stay in step.
            var classIndex = Abc.Classes.Count;
            var instance = new InstanceInfo
            {
                Name = (U30)(uint)QName("", name),
                SuperName = (U30)(uint)QName("", "Object"),
                Flags = flags,
                IInit = (U30)(uint)EmptyMethod()
            };
            foreach (var method in methods)
            {
                instance.Traits.Add(Trait(QName("", method.Item1), TraitInfo.KindMethod, new TraitMethod { Method = (U30)(uint)method.Item2 }));
            }
            Abc.Instances.Add(instance);
            Abc.Classes.Add(new ClassInfo { CInit = (U30)(uint)EmptyMethod() });
            // Each call makes a new script, so every class starts in a script of its own. One call
            // adds three empty methods: the instance initializer, the class initializer and the
            // script init.
            var script = new ScriptInfo { Init = (U30)(uint)EmptyMethod() };
            script.Traits.Add(Trait(QName("", name), TraitInfo.KindClass, new TraitClass { ClassI = (U30)(uint)classIndex }));
            Abc.ScriptInfos.Add(script);
        }

        private int EmptyMethod()
        {
            var method = Method();
            // The body is a single returnvoid.
            Body(method, new CodeWriter().Emit(Op.ReturnVoid).ToArray(), 0, 1, 0);
            return method;
        }
    }

    /// <summary>
    /// Writes SWF files: the header through the library, each tag record by hand.
    /// </summary>
    public static class SwfBuilder
    {
        public static byte[] Build(params Tuple<int, byte[]>[] tags)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            // The header goes into the body stream. The file's first eight bytes are written
            // afterwards, once the body length is known.
            new SwfHeader { XMax = 11000, YMax = 8000, FrameRate = 30 << 8, FrameCount = 1 }.WriteExternal(writer);
            foreach (var tag in tags)
            {
                // A tag header packs the type into the upper ten bits of a 16-bit word and the
                // length into the lower six. A length of 0x3F or more is written as 0x3F followed
                // by a 32-bit length. Example: a 4-byte FileAttributes takes the short form, and a
                // 106-byte DefineBinaryData the long one.
                if (tag.Item2.Length < 0x3F)
                {
                    writer.Write((ushort)((tag.Item1 << 6) | tag.Item2.Length));
                }
                else
                {
                    writer.Write((ushort)((tag.Item1 << 6) | 0x3F));
                    writer.Write(tag.Item2.Length);
                }
                writer.Write(tag.Item2);
            }
            var file = new MemoryStream();
            var output = new BinaryWriter(file);
            output.Write(Encoding.ASCII.GetBytes("FWS"));
            output.Write((byte)17);
            // The file length also counts the signature, the version byte and this field, hence
            // the 8 added.
            output.Write((uint)body.Length + 8);
            output.Write(body.ToArray());
            return file.ToArray();
        }

        /// <summary>
        /// FileAttributes with direct blit and ActionScript 3 set.
        /// </summary>
        public static Tuple<int, byte[]> FileAttributes()
        {
            return Tuple.Create(69, new byte[] { 0x48, 0, 0, 0 });
        }

        public static Tuple<int, byte[]> DoAbc(Abc46 abc)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            // A 32-bit flags word of 1 precedes the block.
            writer.Write(1u);
            abc.WriteExternal(writer);
            return Tuple.Create(82, body.ToArray());
        }

        public static Tuple<int, byte[]> BinaryData(ushort id, byte[] data)
        {
            // The body is a two-byte id, four zero bytes, then the data, so the tag length is the
            // data length plus 6.
            return Tuple.Create(87, BitConverter.GetBytes(id).Concat(new byte[4]).Concat(data).ToArray());
        }

        public static Tuple<int, byte[]> SymbolClass(ushort id, string name)
        {
            // The body is a 16-bit count of 1, the id, then the class name ending in a zero byte.
            var body = new byte[] { 1, 0 }.Concat(BitConverter.GetBytes(id)).Concat(Encoding.ASCII.GetBytes(name + "\0"));
            return Tuple.Create(76, body.ToArray());
        }

        public static Tuple<int, byte[]> End()
        {
            return Tuple.Create(0, new byte[0]);
        }
    }
}
