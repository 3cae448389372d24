/*
 * Checks the program's read-only commands end to end: each test runs Program.Main through
 * ProgramRunner with the console captured and compares the output or written file with values
 * taken from the builders. The constructor builds class Main with methods run and other, writes a
 * three-byte payload file, and saves in.swf with FileAttributes, DoAbc, a ten-byte
 * DefineBinaryData, one whose data is the payload path, and End. xUnit makes a new instance for
 * every test, so each test gets a fresh temp folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.Translation;
using Xunit;

namespace SwfPostprocessor.Tests
{
    /// <summary>
    /// The read-only commands, each run on one file: class Main with the methods run and other, a
    /// placeholder DefineBinaryData and a plain one.
    /// </summary>
    public class CommandTests : IDisposable
    {
        private readonly AbcBuilder _builder = new AbcBuilder();
        private readonly string _folder = ProgramRunner.TempFolder();
        private readonly string _input;
        private readonly string _payloadPath;
        private readonly CodeWriter _run;

        public CommandTests()
        {
            var trace = _builder.QName("", "trace");
            // The expected addresses rest on this layout, with every pool index below 128 so each
            // U30 takes one byte: getlocal0 0, pushscope 1, debugfile 2, findpropstrict 4,
            // pushstring 6, callpropvoid 8, jump 11, pushbyte 15, lookupswitch 17 (opcode,
            // default, count, one case), returnvoid 25, 26 bytes in all.
            _run = new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope).Emit(Op.DebugFile, _builder.String("Main.as"))
                .Emit(Op.FindPropertyStrict, trace).Emit(Op.PushString, _builder.String("hello")).Emit(Op.CallPropertyVoid, trace, 1)
                .Branch(Op.Jump, "switch").Mark("switch").PushByte(0).Switch("end", "end").Mark("end").Emit(Op.ReturnVoid);
            var run = _builder.Method("run");
            _builder.Body(run, _run.ToArray(), 2, 1, 0);
            var other = _builder.Method("other");
            _builder.Body(other, new CodeWriter().Emit(Op.ReturnVoid).ToArray());
            _builder.Class("Main", InstanceInfo.FLAG_sealed | InstanceInfo.FLAG_final, Tuple.Create("run", run), Tuple.Create("other", other));

            _payloadPath = Path.Combine(_folder, "payload.bin");
            File.WriteAllBytes(_payloadPath, new byte[3]);
            _input = Path.Combine(_folder, "in.swf");
            // Tag order fixes the numbers the -vb test expects: the ten-byte data is tag 2 and the
            // placeholder is tag 3.
            File.WriteAllBytes(_input, SwfBuilder.Build(SwfBuilder.FileAttributes(), SwfBuilder.DoAbc(_builder.Abc),
                SwfBuilder.BinaryData(1, new byte[10]), SwfBuilder.BinaryData(2, Encoding.UTF8.GetBytes(_payloadPath)), SwfBuilder.End()));
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static string Run(params string[] args)
        {
            string output;
            // Every Run also asserts exit code 0; dropping \r lets the expectations use \n on any
            // platform.
            Assert.Equal(0, ProgramRunner.Run(out output, args));
            return output.Replace("\r", "");
        }

        [Fact]
        public void DasmListsBodiesWithResolvedOperands()
        {
            var output = Run("-d", _input);

            // Joined with \n, the lines must appear as one block, so other's header has to follow
            // run's last instruction directly.
            var lines = new[]
            {
                "public::Mainpublic::run",
                "  maxstack 2 locals 1 scopedepth 0-1 exceptions 0",
                "  0 GetLocal0",
                "  1 PushScope",
                "  2 DebugFile \"Main.as\"",
                "  4 FindPropertyStrict public::trace",
                "  6 PushString \"hello\"",
                "  8 CallPropertyVoid public::trace, 1",
                "  11 Jump ->" + _run["switch"],
                "  15 PushByte 0",
                string.Format("  17 LookupSwitch ->{0}, 0, ->{0}", _run["end"]),
                "  25 ReturnVoid",
                "public::Mainpublic::other"
            };
            Assert.Contains(string.Join("\n", lines), output);

            var file = Path.Combine(_folder, "out.txt");
            Run("-d", _input, "-o", file);
            // The listing written with -o must appear verbatim inside the console listing of the
            // first run.
            Assert.Contains(File.ReadAllText(file), output);

            // -na and -nb drop the addresses and the body line, -cd keeps only names containing
            // "other", and the text before "Done" is compared whole.
            Assert.Equal("Starting : Dasm\npublic::Mainpublic::other\n  ReturnVoid\n",
                Run("-dasm", _input, "-na", "-nb", "-cd", "other").Split("Done")[0]);
        }

        [Fact]
        public void DasmOfAMissingOrForeignFileEndsInError()
        {
            string output;
            Assert.Equal(-1, ProgramRunner.Run(out output, "-d", Path.Combine(_folder, "missing.swf")));
            Assert.Contains("ERROR: ", output);

            // The payload is overwritten with non-SWF text; the error message must show its first
            // three characters.
            File.WriteAllText(_payloadPath, "GIF89a, not a SWF");
            Assert.Equal(-1, ProgramRunner.Run(out output, "-d", _payloadPath));
            Assert.Contains("ERROR: Not a SWF file : GIF", output);
        }

        [Fact]
        public void UdasmPrintsClassesAndTheAbcStructure()
        {
            var output = Run("-udasm", _input);

            Assert.Contains("final class public::Main extends public::Object \n", output);
            Assert.Contains(" Abc \"frame1\" version 46.16\n", output);
            Assert.Contains(string.Format("   {0} : hello\n", _builder.String("hello")), output);
            Assert.Contains(string.Format("   {0} : public::trace\n", _builder.QName("", "trace")), output);
            Assert.Contains("    trait public::run kind 1 slot 0 index 0\n", output);
            Assert.Contains("  MethodBodies : 5\n", output);
            // The 26 bytes match the size of run's code as laid out in the constructor.
            Assert.Contains("   0 : method 0 maxstack 2 locals 1 scopedepth 0-1 code 26 bytes exceptions 0\n", output);
        }

        [Fact]
        public void CprWritesEveryStringWithItsIndex()
        {
            var file = Path.Combine(_folder, "strings.txt");
            Run("-cpr", _input, "-o", file);

            var strings = _builder.Abc.ConstantPool.StringTable;
            // Index 0 is expected to be skipped, so the lines run from 1 to Count - 1.
            Assert.Equal(Enumerable.Range(1, strings.Count - 1).Select(i => i + " : " + strings[i]), File.ReadAllLines(file));

            // Without -o the constants go to the console and the input file stays as it was.
            var before = File.ReadAllBytes(_input);
            Run("-cpr", _input);
            Assert.Equal(before, File.ReadAllBytes(_input));
        }

        [Fact]
        public void VerifyBinaryReportsLengthsAndPlaceholders()
        {
            var output = Run("-vb", _input);

            Assert.Contains("DefineBinaryData tag 2 : 10 bytes\n", output);
            // The placeholder's length is the UTF-8 byte count of the path, since the path is its
            // data.
            Assert.Contains(string.Format("DefineBinaryData tag 3 : {0} bytes placeholder for {1}\n", Encoding.UTF8.GetByteCount(_payloadPath), _payloadPath), output);
        }
    }
}
