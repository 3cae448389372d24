/*
 * Runs the -upp pass end to end. Each test writes an SWF whose run method is a sequence of
 * upp::UPPReplace marker calls, starts the program through ProgramRunner with output in a temp
 * folder, reads the written file back and compares the run body with hand-written expected
 * bytecode. Input and expected code share one AbcBuilder, so constant indexes in the expected
 * bytes match the input pool, and the byte comparison requires the pass to keep them. xUnit makes
 * a new instance for each test, so each gets its own builder and folder, and Dispose removes the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SwfLibrary;
using SwfLibrary.Abc;
using SwfLibrary.Types;
using SwfLibrary.Types.Tags;
using SwfPostprocessor.CydaTo.Translation;
using Xunit;

namespace SwfPostprocessor.Tests
{
    /// <summary>
    /// Runs -upp on a file whose method holds each marker call, in release and in debug form.
    /// </summary>
    public class UppTests : IDisposable
    {
        private readonly AbcBuilder _builder = new AbcBuilder();
        private readonly string _folder = ProgramRunner.TempFolder();
        /// <summary>
        /// These bytes are written to payload.bin. The placeholder tag holds only that file's path,
        /// and the output tag must hold these bytes.
        /// </summary>
        private readonly byte[] _payload = Encoding.ASCII.GetBytes("the payload that replaces the placeholder");

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private int Name(string name)
        {
            // QName reuses existing entries, so asking again for a name in the expected code
            // yields the index the marker code used.
            return _builder.QName("", name);
        }

        /// <summary>
        /// Release: getlex UPPReplace, the arguments, then callpropvoid (callproperty when the
        /// result is used). Debug: findpropstrict and getproperty UPPReplace, the arguments,
        /// callproperty, and a pop when the result is dropped.
        /// </summary>
        private CodeWriter Marker(CodeWriter code, string call, int argc, bool debug, bool resultUsed, Action<CodeWriter> arguments)
        {
            var upp = _builder.QName("upp", "UPPReplace");
            if (debug)
            {
                code.Emit(Op.FindPropertyStrict, upp).Emit(Op.GetProperty, upp);
            }
            else
            {
                code.Emit(Op.GetLex, upp);
            }
            arguments(code);
            // argc becomes the call's argument count operand. The called name is the marker's name
            // in the package namespace.
            code.Emit(debug || resultUsed ? Op.CallProperty : Op.CallPropertyVoid, Name(call), argc);
            // In debug form the pop drops the unused result; callpropvoid leaves nothing to drop.
            return debug && !resultUsed ? code.Emit(Op.Pop) : code;
        }

        private CodeWriter Marker(CodeWriter code, string call, bool debug, string labelName)
        {
            // This is the form with one string argument and the result dropped, used for ULabel,
            // UJump and UDebugToken.
            return Marker(code, call, 1, debug, false, c => c.Emit(Op.PushString, _builder.String(labelName)));
        }

        private static void None(CodeWriter code)
        {
        }

        private byte[] MarkerCode()
        {
            var code = new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope);
            // A marker before the register markers keeps its own call; the begin call is not its.
            Marker(code, "UDebugToken", true, "first");
            Marker(code, "beginIRegs", 0, false, false, None);
            // Between the register markers, register 4 is set to zero, and this store stays in the
            // output.
            code.PushByte(0).Emit(Op.SetLocal, 4);
            Marker(code, "endIRegs", 0, false, false, None);
            // IdentifyZero takes register 4, and nothing of the marker call stays in the expected
            // code.
            Marker(code, "IdentifyZero", 1, false, false, c => c.Emit(Op.GetLocal, 4));
            Marker(code, "ULabel", false, "IL_top");
            // The address is local1 plus register 4. The plain run keeps that add, and -11dot2
            // drops it.
            Marker(code, "writeInt", 2, false, false, c => c.Emit(Op.GetLocal1).Emit(Op.GetLocal, 4).Emit(Op.Add).PushByte(7));
            // The result is stored, so the call form is callproperty. The leading pushbyte 0 and
            // add are gone from both expected forms, which leaves getlocal2 li32.
            Marker(code, "readInt", 1, false, true, c => c.PushByte(0).Emit(Op.GetLocal2).Emit(Op.Add)).Emit(Op.SetLocal3);
            Marker(code, "writeByte", 2, true, false, c => c.Emit(Op.GetLocal1).PushByte(8));
            Marker(code, "signExtend8", 1, true, true, c => c.Emit(Op.GetLocal1)).Emit(Op.SetLocal1);
            // A readDouble marker nested as writeDouble's second argument becomes an lf64 feeding
            // the sf64 directly.
            Marker(code, "writeDouble", 2, false, false, c => Marker(c.Emit(Op.GetLocal1), "readDouble", 1, false, true, r => r.Emit(Op.GetLocal2)));
            Marker(code, "UConvU", 1, true, true, c => c.Emit(Op.GetLocal1)).Emit(Op.SetLocal1);
            // These lines are not markers. The add of two constants is expected as add_i, the Math
            // lookup as getlex, and the trace call with its pop as callpropvoid.
            code.PushByte(2).PushByte(3).Emit(Op.Add).Emit(Op.SetLocal2);
            code.Emit(Op.FindPropertyStrict, Name("Math")).Emit(Op.GetProperty, Name("Math")).Emit(Op.Pop);
            code.Emit(Op.FindPropertyStrict, Name("trace")).PushByte(1).Emit(Op.CallProperty, Name("trace"), 1).Emit(Op.Pop);
            // A second debug token, which also leaves no code.
            Marker(code, "UDebugToken", true, "token");
            // The condition and a label name become the condition followed by an iftrue back to
            // IL_top.
            Marker(code, "UIfTrue", 2, false, false, c => c.Emit(Op.GetLocal1).PushByte(0).Emit(Op.GreaterThan).Emit(Op.PushString, _builder.String("IL_top")));
            Marker(code, "UJump", false, "IL_end");
            Marker(code, "UReturnVoid", 0, false, false, None);
            // A label in debug form; both forms become an OP_label at the target.
            Marker(code, "ULabel", true, "IL_end");
            return code.Emit(Op.ReturnVoid).ToArray();
        }

        private byte[] ExpectedCode(bool removeMopsWorkaround)
        {
            // The zero store from between beginIRegs and endIRegs survives, and ULabel IL_top
            // becomes an OP_label at the top mark.
            var code = new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope)
                .PushByte(0).Emit(Op.SetLocal, 4)
                .Mark("top").Emit(Op.Label)
                .Emit(Op.GetLocal1);
            // Only this zero-register add differs between the two forms.
            if (!removeMopsWorkaround)
            {
                code.Emit(Op.GetLocal, 4).Emit(Op.Add);
            }
            // From here both forms agree. The memory markers become si32, li32, si8 and sxi8, lf64
            // feeding sf64, and convert_u. UReturnVoid stays as a returnvoid even though the jump
            // before it skips it.
            return code.PushByte(7).Emit(Op.Si32)
                .Emit(Op.GetLocal2).Emit(Op.Li32).Emit(Op.SetLocal3)
                .Emit(Op.GetLocal1).PushByte(8).Emit(Op.Si8)
                .Emit(Op.GetLocal1).Emit(Op.Sxi8).Emit(Op.SetLocal1)
                .Emit(Op.GetLocal1).Emit(Op.GetLocal2).Emit(Op.Lf64).Emit(Op.Sf64)
                .Emit(Op.GetLocal1).Emit(Op.ConvertToUInt).Emit(Op.SetLocal1)
                .PushByte(2).PushByte(3).Emit(Op.AddInt).Emit(Op.SetLocal2)
                .Emit(Op.GetLex, Name("Math")).Emit(Op.Pop)
                .Emit(Op.FindPropertyStrict, Name("trace")).PushByte(1).Emit(Op.CallPropertyVoid, Name("trace"), 1)
                .Emit(Op.GetLocal1).PushByte(0).Emit(Op.GreaterThan).Branch(Op.IfTrue, "top")
                .Branch(Op.Jump, "end")
                .Emit(Op.ReturnVoid)
                .Mark("end").Emit(Op.Label)
                .Emit(Op.ReturnVoid).ToArray();
        }

        /// <summary>
        /// The marker method in class Main, a placeholder DefineBinaryData naming the payload file
        /// and, if given, a second block.
        /// </summary>
        private string WriteInput(params Tuple<int, byte[]>[] moreTags)
        {
            var run = _builder.Method("run");
            // The body declares one local and init scope 3 although the code uses register 4. The
            // test expects 5 locals, register 4 plus one, and scope depth 4, the init depth plus
            // the one pushscope.
            var body = _builder.Body(run, MarkerCode(), 0, 1, 3);
            // The 9 makes the recomputed depth visible.
            body.MaxScopeDepth = (U30)9u;
            // Main's method trait points to run. WriteInput can run only once per test, since
            // RunBody expects a single method named run.
            _builder.Class("Main", InstanceInfo.FLAG_sealed, Tuple.Create("run", run));
            var payloadPath = Path.Combine(_folder, "payload.bin");
            File.WriteAllBytes(payloadPath, _payload);
            // Extra tags go right after the main DoAbc, so a block passed in becomes tag 2. The
            // placeholder has id 1 and holds the path as UTF-8.
            var tags = new[] { SwfBuilder.FileAttributes(), SwfBuilder.DoAbc(_builder.Abc) }.Concat(moreTags)
                .Concat(new[] { SwfBuilder.BinaryData(1, Encoding.UTF8.GetBytes(payloadPath)), SwfBuilder.End() });
            var input = Path.Combine(_folder, "in.swf");
            File.WriteAllBytes(input, SwfBuilder.Build(tags.ToArray()));
            return input;
        }

        private SwfFormat RunUpp(string input, out byte[] output, params string[] switches)
        {
            var outputPath = Path.Combine(_folder, "out.swf");
            string console;
            // Switches follow the output path, and a nonzero exit code fails the test before the
            // file is read.
            Assert.Equal(0, ProgramRunner.Run(out console, new[] { "-upp", input, "-o", outputPath }.Concat(switches).ToArray()));
            output = File.ReadAllBytes(outputPath);
            return SwfFormatTests.Read(output);
        }

        private static MethodBodyInfo RunBody(SwfFormat swf)
        {
            var abc = swf.GetAbcs()[0].Abc;
            // Picks the body by its method's name in the first ABC block; Single fails if that
            // name is missing or repeated.
            return abc.MethodBodies.Single(body => abc.ConstantPool.StringTable[(int)abc.Methods[(int)body.Method].Name].Value == "run");
        }

        [Fact]
        public void RewritesMarkersAndFillsPlaceholders()
        {
            byte[] output;
            var swf = RunUpp(WriteInput(), out output);

            var body = RunBody(swf);
            Assert.Equal(ExpectedCode(false), body.Code);
            Assert.Equal(5u, body.LocalCount.Value);
            Assert.Equal(4u, body.MaxScopeDepth.Value);
            // Max stack is checked only within a range, as the estimate may exceed the true peak.
            Assert.InRange(body.MaxStack.Value, 3u, 8u);
            Assert.Equal("FWS", Encoding.ASCII.GetString(output, 0, 3));
            var binary = swf.Tags.Single(tag => tag.Header.Type == SwfFormat.TagDefineBinaryData);
            Assert.Equal(_payload, ((DefineBinaryData)binary.Body).Data);
            // The length is the payload plus the two-byte id and four reserved bytes.
            Assert.Equal(_payload.Length + 6, binary.Header.Length);
        }

        [Fact]
        public void RemovesZeroRegisterAddsWith11Dot2()
        {
            byte[] output;
            Assert.Equal(ExpectedCode(true), RunBody(RunUpp(WriteInput(), out output, "-11dot2")).Code);
        }

        [Fact]
        public void NativeSkipLeavesBlocksWithoutMarkersAsTheyCame()
        {
            var native = new AbcBuilder();
            native.Abc.Name = "native";
            native.Body(native.Method(), new CodeWriter().Emit(Op.FindPropertyStrict, native.QName("", "Math"))
                .Emit(Op.GetProperty, native.QName("", "Math")).Emit(Op.Pop).Emit(Op.ReturnVoid).ToArray());
            var nativeTag = SwfBuilder.DoAbc(native.Abc);
            var input = WriteInput(nativeTag);
            byte[] output;

            var skipped = RunUpp(input, out output, "-nativeskip");
            var written = new MemoryStream();
            // Tag 2 is the native block, and its body written again must equal the input tag byte
            // for byte.
            skipped.Tags[2].Body.WriteExternal(new BinaryWriter(written));
            Assert.Equal(nativeTag.Item2, written.ToArray());
            Assert.Equal(ExpectedCode(false), RunBody(skipped).Code);

            // Without -nativeskip the native block is recompiled as well.
            var compiled = RunUpp(input, out output).GetAbcs()[1].Abc.MethodBodies[0];
            // findpropstrict, getproperty and pop collapse to getlex and pop. Operand 1 is Math's
            // index in the native block's own multiname pool, its first multiname.
            Assert.Equal(new byte[] { (byte)Op.GetLex, 1, (byte)Op.Pop, (byte)Op.ReturnVoid }, compiled.Code);
            // The MaxStack given as 0 is recomputed to 1.
            Assert.Equal(1u, compiled.MaxStack.Value);
        }

        [Fact]
        public void InjectsOneTelemetryTagAfterFileAttributes()
        {
            byte[] output;
            var swf = RunUpp(WriteInput(), out output, "-inject-telemetry");
            // The injected tag, type 93, comes right after FileAttributes and before the DoAbc,
            // with a 2-byte body.
            Assert.Equal(new[] { 69, 93, 82 }, swf.Tags.Take(3).Select(tag => tag.Header.Type));
            Assert.Equal(2, swf.Tags[1].Header.Length);

            var again = Path.Combine(_folder, "again.swf");
            File.WriteAllBytes(again, output);
            // Running again on an output that already has the tag must not add a second one.
            Assert.Single(RunUpp(again, out output, "-inject-telemetry").Tags, tag => tag.Header.Type == 93);
        }

        [Fact]
        public void CompressesAsAsked()
        {
            var input = WriteInput();
            byte[] output;

            // With both switches zlib wins, and the file starts with CWS.
            var zlib = RunUpp(input, out output, "-clzma", "-czlib");
            Assert.Equal("CWS", Encoding.ASCII.GetString(output, 0, 3));
            Assert.Equal(ExpectedCode(false), RunBody(zlib).Code);

            // The same input file is reused, and each run overwrites out.swf.
            var lzma = RunUpp(input, out output, "-clzma");
            Assert.Equal("ZWS", Encoding.ASCII.GetString(output, 0, 3));
            Assert.Equal(ExpectedCode(false), RunBody(lzma).Code);
        }
    }
}
