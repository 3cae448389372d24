/*
 * Checks the SWF library's reading and writing against files built by SwfBuilder. It covers
 * byte-exact round trips without compression, the zlib and LZMA headers, a tag whose body grows,
 * multiname resolution, and the primitive encodings. Read and Write are shared helpers that
 * UppTests also uses to parse the processed output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SwfLibrary;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Constants;
using SwfLibrary.Abc.Traits;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfLibrary.Types.Header;
using SwfLibrary.Types.Tags;
using SwfPostprocessor.CydaTo.Translation;
using Xunit;

namespace SwfPostprocessor.Tests
{
    public class SwfFormatTests
    {
        public static SwfFormat Read(byte[] file)
        {
            var swf = new SwfFormat();
            swf.Read(new MemoryStream(file));
            return swf;
        }

        public static byte[] Write(SwfFormat swf, SwfCompression compression)
        {
            var output = new MemoryStream();
            swf.Write(output, compression);
            return output.ToArray();
        }

        /// <summary>
        /// Every optional part of the ABC form: constants of each pool, optional parameters and
        /// names, a protected namespace, an interface, slot values, metadata and an exception.
        /// </summary>
        private static byte[] BuildSampleSwf()
        {
            var builder = new AbcBuilder();
            var abc = builder.Abc;
            // After reading, -5 sits at index 1 of the int table, after entry 0, as the test below
            // checks.
            abc.ConstantPool.IntTable.Add(-5);
            abc.ConstantPool.UIntTable.Add(uint.MaxValue);
            abc.ConstantPool.DoubleTable.Add(2.5);
            abc.ConstantPool.NsSetTable.Add(new NsSetInfo { Namespaces = new List<U30> { (U30)1u } });
            abc.ConstantPool.MultinameTable.Add(new MultinameInfo { Kind = (byte)MultinameInfo.Kinds.Multiname, Data = new List<U30> { (U30)(uint)builder.String("any"), (U30)1u } });
            var run = builder.Method("run");
            // The MethodInfo made by Method is replaced to add one optional parameter with a
            // default value and a parameter name. The name string reused here is the one Method
            // already added.
            abc.Methods[run] = new MethodInfo
            {
                ParameterCount = (U30)1u, ParameterTypes = new List<U30> { (U30)0u }, Name = (U30)(uint)builder.String("run"),
                Flags = MethodInfo.FLAG_hasOptional | MethodInfo.FLAG_hasParamNames,
                OptionValues = new List<U30> { (U30)1u }, OptionKinds = new List<byte> { 0x03 }, ParameterNames = new List<U30> { (U30)(uint)builder.String("a") }
            };
            var code = new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope).Mark("from").PushByte(1).Emit(Op.Pop).Mark("to")
                .Branch(Op.Jump, "end").Mark("target").Emit(Op.Pop).Mark("end").Emit(Op.ReturnVoid);
            // The body gets max stack 2 and two locals, and init scope keeps its default.
            var body = builder.Body(run, code.ToArray(), 2, 2);
            // The range holds pushbyte and pop, and the handler at target is reached only through
            // the exception because the jump skips it.
            body.Exceptions.Add(new ExceptionInfo
            {
                From = (U30)(uint)code["from"], To = (U30)(uint)code["to"], Target = (U30)(uint)code["target"],
                ExceptionType = (U30)(uint)builder.QName("", "Error"), VariableName = (U30)(uint)builder.QName("", "e")
            });
            // The entry has a single pair, key 0 with value v.
            abc.Metadata.Add(new MetadataInfo { Name = (U30)(uint)builder.String("Meta"), Keys = new List<U30> { (U30)0u }, Values = new List<U30> { (U30)(uint)builder.String("v") } });
            builder.Class("Main", InstanceInfo.FLAG_sealed | InstanceInfo.FLAG_protectedNs, Tuple.Create("run", run));
            var instance = abc.Instances[0];
            instance.ProtectedNs = (U30)1u;
            instance.Interfaces.Add((U30)(uint)builder.QName("", "IRun"));
            // This trait carries the metadata attribute, so it has a metadata index list, filled
            // on the next line. It is Traits[1] because Class already added run as Traits[0].
            instance.Traits.Add(AbcBuilder.Trait(builder.QName("", "count"), TraitInfo.KindConst | TraitInfo.AttrMetadata,
                new TraitSlot { SlotId = (U30)1u, TypeName = (U30)(uint)builder.QName("", "int"), VIndex = (U30)1u, VKind = 0x03 }));
            instance.Traits[1].Metadata.Add((U30)0u);
            // A function trait in the script points to the same run method.
            abc.ScriptInfos[0].Traits.Add(AbcBuilder.Trait(builder.QName("", "helper"), TraitInfo.KindFunction, new TraitFunction { Function = (U30)(uint)run }));

            // The tag order here is the order the first assertion of the test below checks.
            return SwfBuilder.Build(SwfBuilder.FileAttributes(), SwfBuilder.DoAbc(abc),
                SwfBuilder.BinaryData(1, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray()),
                SwfBuilder.SymbolClass(1, "Bin"), SwfBuilder.End());
        }

        [Fact]
        public void ReadsAndWritesEachCompression()
        {
            var file = BuildSampleSwf();
            var swf = Read(file);

            Assert.Equal(new[] { 69, 82, 87, 76, 0 }, swf.Tags.Select(tag => tag.Header.Type));
            Assert.Equal(new[] { 11000, 8000 }, new[] { swf.Header.XMax, swf.Header.YMax });
            var abc = swf.GetAbcs().Single().Abc;
            Assert.Equal("frame1", abc.Name);
            Assert.Equal(-5, abc.ConstantPool.IntTable[1]);
            Assert.Equal(100, ((DefineBinaryData)swf.Tags[2].Body).Data.Length);
            // Writing without compression must give back the input byte for byte, so every part
            // read above is written again unchanged.
            Assert.Equal(file, Write(swf, SwfCompression.None));

            var zlib = Write(swf, SwfCompression.Zlib);
            Assert.Equal("CWS", Encoding.ASCII.GetString(zlib, 0, 3));
            // The compressed file keeps the uncompressed length in its header. Its zlib data
            // starts at offset 8 and inflates to everything after the original 8-byte header.
            Assert.Equal((uint)file.Length, BitConverter.ToUInt32(zlib, 4));
            var inflated = new MemoryStream();
            new ZLibStream(new MemoryStream(zlib, 8, zlib.Length - 8), CompressionMode.Decompress).CopyTo(inflated);
            Assert.Equal(file.Skip(8), inflated.ToArray());
            // Reading decompresses before parsing, so going back to no compression must match the
            // input again.
            Assert.Equal(file, Write(Read(zlib), SwfCompression.None));

            var lzma = Write(swf, SwfCompression.Lzma);
            Assert.Equal("ZWS", Encoding.ASCII.GetString(lzma, 0, 3));
            // The 32-bit field at offset 8 holds the compressed size, which is the file length
            // less 17 header bytes.
            Assert.Equal(lzma.Length - 17, (int)BitConverter.ToUInt32(lzma, 8));
            Assert.Equal(file, Write(Read(lzma), SwfCompression.None));
        }

        [Fact]
        public void WritesReplacedBinaryDataWithItsNewLength()
        {
            var swf = Read(SwfBuilder.Build(SwfBuilder.BinaryData(1, new byte[10]), SwfBuilder.End()));
            ((DefineBinaryData)swf.Tags[0].Body).Data = new byte[70];

            // The original 10-byte body fit the short tag form. Now 70 bytes plus the id and
            // reserved bytes make 76, past the short form's limit, so the writer must use the long
            // form with the new length.
            var written = Read(Write(swf, SwfCompression.None));

            Assert.Equal(76, written.Tags[0].Header.Length);
            Assert.Equal(70, ((DefineBinaryData)written.Tags[0].Body).Data.Length);
        }

        [Fact]
        public void ResolvesMultinamesAsTheModifiersCompareThem()
        {
            var builder = new AbcBuilder();
            var abc = builder.Abc;
            var multiname = new MultinameInfo { Kind = (byte)MultinameInfo.Kinds.Multiname, Data = new List<U30> { (U30)(uint)builder.String("plain"), (U30)0u } };
            abc.ConstantPool.MultinameTable.Add(multiname);

            // A package-namespace name reads public::, then the namespace name and ::. That part
            // is dropped when the namespace name is empty, as for writeInt.
            Assert.Equal("public::upp::UPPReplace", NameUtil.ResolveMultiname(abc, builder.QName("upp", "UPPReplace")));
            Assert.Equal("public::writeInt", NameUtil.ResolveMultiname(abc, builder.QName("", "writeInt")));
            // Private and static-protected namespaces put private:: and static:: in place of
            // public::.
            Assert.Equal("private::x", NameUtil.ResolveMultiname(abc, builder.QName("", "x", NamespaceInfo.PrivateNs)));
            Assert.Equal("static::a::b", NameUtil.ResolveMultiname(abc, builder.QName("a", "b", NamespaceInfo.StaticProtectedNs)));
            // A plain Multiname resolves to its name alone. An RTQNameL, whose name comes at run
            // time, resolves to *.
            Assert.Equal("plain", NameUtil.ResolveMultiname(abc, multiname));
            Assert.Equal("*", NameUtil.ResolveMultiname(abc, new MultinameInfo { Kind = (byte)MultinameInfo.Kinds.RTQNameL }));
        }

        [Fact]
        public void EncodesTheVariableLengthAndBitForms()
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            // 300 is 0b100101100. The low seven bits 0x2C with the continue bit give 0xAC, and 300
            // >> 7 gives 0x02.
            Primitives.WriteU30(writer, 300u);
            // -1 takes all five bytes of the variable-length form, the last holding the top four
            // bits as 0x0F.
            Primitives.WriteS32(writer, -1);
            // S24 is a fixed three bytes, little-endian, so -18 is EE FF FF.
            Primitives.WriteS24(writer, -18);
            // Bit fields go through a shared buffer. It is reset before writing and flushed after,
            // which pads the last byte with zeros.
            Primitives.ResetBuffer();
            // -3 in five bits is 11101 and 1 in one bit is 1. With two zero pad bits that makes
            // 11101100, the final 0xEC.
            Primitives.WriteSB(writer, -3, 5);
            Primitives.WriteUB(writer, 1, 1);
            Primitives.FlushBits(writer);

            Assert.Equal(new byte[] { 0xAC, 0x02, 0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0xEE, 0xFF, 0xFF, 0xEC }, buffer.ToArray());
            var reader = new BinaryReader(new MemoryStream(buffer.ToArray()));
            Assert.Equal(300u, Primitives.ReadU30(reader).Value);
            Assert.Equal(-1, Primitives.ReadS32(reader));
            Assert.Equal(-18, Primitives.ReadS24(reader).Value);
            // The buffer is reset again so reading bits starts on a fresh byte.
            Primitives.ResetBuffer();
            Assert.Equal(-3, Primitives.ReadSB(reader, 5));
            Assert.Equal(1u, Primitives.ReadUB(reader, 1));
        }
    }
}
