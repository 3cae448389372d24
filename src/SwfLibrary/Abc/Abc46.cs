/*
 * Holds one ABC block in memory and converts it to and from its stored bytes, and to a readable
 * listing. ReadExternal copies Length bytes from the outer stream into a private buffer and parses
 * the name, version, constant pool and each table in stored order. WriteExternal emits the same
 * fields in the same order. The stored class count is shared by Instances and Classes, so the two
 * lists describe the same classes and must stay the same length. GetPrettyString walks every table
 * through AppendTable and GetTraitLines, resolving names with NameUtil against this object's
 * constant pool.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SwfLibrary.Abc.Constants;
using SwfLibrary.Abc.Traits;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;

namespace SwfLibrary.Abc
{
    /// <summary>
    /// A DoABC2 block: the block's name, then the ABC file of version 46.16.
    /// </summary>
    public class Abc46
    {
        /// <summary>
        /// Must be set before ReadExternal, which consumes exactly this many bytes; WriteExternal
        /// neither writes nor updates it.
        /// </summary>
        public uint Length;
        public string Name = string.Empty;
        public ushort MinorVersion = 16;
        public ushort MajorVersion = 46;
        public ConstantPool ConstantPool = new ConstantPool();
        public List<MethodInfo> Methods = new List<MethodInfo>();
        public List<MetadataInfo> Metadata = new List<MetadataInfo>();
        public List<InstanceInfo> Instances = new List<InstanceInfo>();
        public List<ClassInfo> Classes = new List<ClassInfo>();
        public List<ScriptInfo> ScriptInfos = new List<ScriptInfo>();
        public List<MethodBodyInfo> MethodBodies = new List<MethodBodyInfo>();

        /// <summary>
        /// Reads exactly Length bytes, the name with its terminating zero included.
        /// </summary>
        public void ReadExternal(BinaryReader input)
        {
            // Parsing from its own buffer keeps the tables from reading past the block, and the
            // outer reader always ends Length bytes further on, even if some bytes are left
            // unparsed.
            var reader = new BinaryReader(new MemoryStream(input.ReadBytes((int) Length)));
            var name = new List<byte>();
            // The name runs up to the first zero byte, which is consumed but not kept: bytes 0x61,
            // 0x62, 0x00 give "ab".
            for (var b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                name.Add(b);
            }
            Name = Encoding.UTF8.GetString(name.ToArray());
            // Minor version comes before major in the stored form, each a little-endian 16-bit
            // value as BinaryReader reads it.
            MinorVersion = reader.ReadUInt16();
            MajorVersion = reader.ReadUInt16();
            ConstantPool = new ConstantPool();
            ConstantPool.ReadExternal(reader);
            Methods = AbcItems.ReadCounted<MethodInfo>(reader);
            Metadata = AbcItems.ReadCounted<MetadataInfo>(reader);
            // One count serves both tables: a count of 3 reads three InstanceInfo entries, then
            // three ClassInfo entries with no count between them.
            var classCount = (int) Primitives.ReadU32(reader);
            Instances = AbcItems.Read<InstanceInfo>(reader, classCount);
            Classes = AbcItems.Read<ClassInfo>(reader, classCount);
            ScriptInfos = AbcItems.ReadCounted<ScriptInfo>(reader);
            MethodBodies = AbcItems.ReadCounted<MethodBodyInfo>(reader);
        }

        public void WriteExternal(BinaryWriter output)
        {
            // The zero byte after the name mirrors the read loop, which stops at the first zero.
            output.Write(Encoding.UTF8.GetBytes(Name));
            output.Write((byte) 0);
            output.Write(MinorVersion);
            output.Write(MajorVersion);
            ConstantPool.WriteExternal(output);
            AbcItems.WriteCounted(output, Methods);
            AbcItems.WriteCounted(output, Metadata);
            // Instances are written with the count and Classes without one, because the reader
            // takes that single count for both lists.
            AbcItems.WriteCounted(output, Instances);
            AbcItems.Write(output, Classes);
            AbcItems.WriteCounted(output, ScriptInfos);
            AbcItems.WriteCounted(output, MethodBodies);
        }

        /// <summary>
        /// One entry a line, each level indented by one more copy of indent. With listAll every
        /// entry of every table is listed, otherwise only the tables' counts.
        /// </summary>
        public string GetPrettyString(bool listAll, string indent)
        {
            var text = new StringBuilder();
            // The header line gets one copy of indent, table titles two, entries three and trait
            // lines four.
            text.AppendLine(string.Format("{0}Abc \"{1}\" version {2}.{3}", indent, Name, MajorVersion, MinorVersion));
            var pool = ConstantPool;
            AppendTable(text, listAll, indent, "Strings", pool.StringTable.Select(s => new[] { s.ToString() }));
            AppendTable(text, listAll, indent, "Namespaces", pool.NamespaceTable.Select(ns =>
                new[] { string.Format("kind {0} name {1}", ns.Kind, pool.StringTable[(int) ns.Name]) }));
            AppendTable(text, listAll, indent, "Multinames", pool.MultinameTable.Select(mn => new[] { NameUtil.ResolveMultiname(this, mn) }));
            AppendTable(text, listAll, indent, "Methods", Methods.Select(m => new[]
            {
                string.Format("{0} params {1} returns {2}", pool.StringTable[(int) m.Name], m.ParameterCount, NameUtil.ResolveMultiname(this, m.ReturnType))
            }));
            AppendTable(text, listAll, indent, "Instances", Instances.Select(i => GetTraitLines(
                string.Format("{0} extends {1} flags {2} iinit {3}", NameUtil.ResolveMultiname(this, i.Name), NameUtil.ResolveMultiname(this, i.SuperName), i.Flags, i.IInit), i.Traits)));
            AppendTable(text, listAll, indent, "Classes", Classes.Select(c => GetTraitLines("cinit " + c.CInit, c.Traits)));
            AppendTable(text, listAll, indent, "Scripts", ScriptInfos.Select(s => GetTraitLines("init " + s.Init, s.Traits)));
            AppendTable(text, listAll, indent, "MethodBodies", MethodBodies.Select(b => new[]
            {
                string.Format("method {0} maxstack {1} locals {2} scopedepth {3}-{4} code {5} bytes exceptions {6}",
                    b.Method, b.MaxStack, b.LocalCount, b.InitScopeDepth, b.MaxScopeDepth, b.Code.Length, b.Exceptions.Count)
            }));
            return text.ToString();
        }

        /// <summary>
        /// The entry's own line, then one line a trait, a level deeper.
        /// </summary>
        private IEnumerable<string> GetTraitLines(string entry, List<TraitInfo> traits)
        {
            yield return entry;
            foreach (var trait in traits)
            {
                // Masking with 0x0F drops the attribute bits so only the trait kind is printed;
                // the body prints through its own ToString.
                yield return string.Format("trait {0} kind {1} {2}", NameUtil.ResolveMultiname(this, trait.Name), trait.Kind & 0x0F, trait.Body);
            }
        }

        private static void AppendTable(StringBuilder text, bool listAll, string indent, string title, IEnumerable<IEnumerable<string>> entries)
        {
            // The entries are materialised once so they can be counted for the title and then
            // listed.
            var list = entries.ToList();
            text.AppendLine(string.Format("{0}{0}{1} : {2}", indent, title, list.Count));
            if (!listAll)
            {
                return;
            }
            for (var i = 0; i < list.Count; i++)
            {
                // The first line of each entry is prefixed with its index at level 3, later lines
                // go to level 4: entry 2 with "cinit 5" and one trait gives three indents plus "2
                // : cinit 5", then four indents plus the trait line.
                var level = 3;
                foreach (var line in list[i])
                {
                    text.Append(string.Concat(Enumerable.Repeat(indent, level)));
                    text.AppendLine(level == 3 ? i + " : " + line : line);
                    level = 4;
                }
            }
        }
    }
}
