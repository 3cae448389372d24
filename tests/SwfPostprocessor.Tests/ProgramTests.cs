/*
 * Drives the command-line entry point through ProgramRunner and checks the disassemble, modify and
 * reassemble path on small hand-written method bodies. Bodies are built with AbcBuilder and
 * CodeWriter, turned into a DisassembledMethodBody by MethodBodyDisassembler, edited as an
 * instruction list, and written back into the same MethodBodyInfo by DmbAssembler.RecompileBody.
 * The assertions therefore read the original body object afterwards. The control-flow test stops
 * after disassembly and inspects the blocks of a ControlFlowGraph.
 */
using System;
using System.Linq;
using SwfLibrary.Abc;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Assembler;
using SwfPostprocessor.CydaTo.cfg;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Modifier;
using SwfPostprocessor.CydaTo.Translation;
using Xunit;

namespace SwfPostprocessor.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void EchoPrintsItsText()
        {
            string output;
            // Carriage returns are stripped so the expected text holds whatever newline the
            // console writer uses, and StartsWith allows more output after the echo.
            Assert.Equal(0, ProgramRunner.Run(out output, "-e", "hello"));
            Assert.StartsWith("Starting : Echo\nhello\n", output.Replace("\r", ""));
        }

        [Fact]
        public void NoKnownSwitchPrintsTheUsage()
        {
            string output;
            // An empty argument list and an unrecognised switch both fall back to the usage text
            // and still exit with 0.
            Assert.Equal(0, ProgramRunner.Run(out output));
            Assert.StartsWith("Usage : -upp", output);
            Assert.Equal(0, ProgramRunner.Run(out output, "-unknown"));
            Assert.StartsWith("Usage : -upp", output);
        }

        [Fact]
        public void NamesEachBodyByItsOwnClassOnly()
        {
            var builder = new AbcBuilder();
            var first = builder.Method("first");
            var second = builder.Method("second");
            builder.Class("A", 0, Tuple.Create("first", first));
            builder.Class("B", 0, Tuple.Create("second", second));
            var scripts = builder.Abc.ScriptInfos;
            // Each Class call adds its own script, so moving the second script's class trait into
            // the first leaves one script holding both A and B. The name must still come from B,
            // the class whose trait refers to second.
            scripts[0].Traits.AddRange(scripts[1].Traits);
            scripts.RemoveAt(1);

            // The code is empty; only the body's method index matters for naming.
            var body = builder.Body(second, new byte[0]);

            // The expected name is the resolved class name followed directly by the resolved
            // method name, with no separator between them.
            Assert.Equal("public::Bpublic::second", MethodBodyUtil.GetMethodBodyName(new DisassembledMethodBody(body, builder.Abc)));
        }

        /// <summary>
        /// A forward jump, a backward jump to a label, a lookupswitch and a try/catch, with a nop
        /// before them all that the test removes. Re-assembled, each label no jump has reached
        /// yet, as a switch's, is written as an OP_label.
        /// </summary>
        private static CodeWriter Code(bool original)
        {
            var code = new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope);
            if (original)
            {
                // Only the original form has the nop, and the test swaps it out before reassembly.
                code.Emit(Op.Nop);
            }
            // The try range covers pushbyte, setlocal1 and the jump, and target is reached only as
            // the handler because the jump skips it. The switch takes its default target first,
            // then two case targets.
            code.Mark("from").PushByte(3).Emit(Op.SetLocal1).Branch(Op.Jump, "after").Mark("to")
                .Mark("target").Emit(Op.Pop)
                .Mark("after").Emit(Op.GetLocal1).Emit(Op.SetLocal2)
                .Mark("loop").Emit(Op.Label).Emit(Op.DecrementLocalInt, 1).Emit(Op.GetLocal1).Branch(Op.IfTrue, "loop")
                .Emit(Op.GetLocal1).Switch("end", "case0", "case1");
            foreach (var target in new[] { "case0", "case1", "end" })
            {
                code.Mark(target);
                if (!original)
                {
                    code.Emit(Op.Label);
                }
                // Each case pushes 1 and pops it, while end pushes 1 and returns.
                code.PushByte(1).Emit(target == "end" ? Op.ReturnVoid : Op.Pop);
            }
            return code;
        }

        [Fact]
        public void ReassembledBodyKeepsTargetsAndMovesExceptionOffsets()
        {
            Program.InitUtils();
            var builder = new AbcBuilder();
            var original = Code(true);
            // The body has local count 10 and init scope depth 1. MaxScopeDepth is then set to 9,
            // so the assertion below shows it is recomputed: 1 plus the single pushscope gives 2.
            var body = builder.Body(builder.Method(), original.ToArray(), 0, 10, 1);
            body.MaxScopeDepth = (U30)9u;
            // These offsets come from the code with the nop. Once the nop's single byte is
            // dropped, each must land one byte earlier, at the marks of the expected code.
            var exception = new ExceptionInfo { From = (U30)(uint)original["from"], To = (U30)(uint)original["to"], Target = (U30)(uint)original["target"] };
            body.Exceptions.Add(exception);

            var dmb = new MethodBodyDisassembler().Disassemble(body, builder.Abc);
            var nop = dmb.InstructionListItems.FindIndex(item => item is Avm2Command && ((Avm2Command)item).OpCodeAsEnum == Op.Nop);
            // Putting GlobalNop in the nop's slot removes the instruction: the expected code has
            // no nop byte at all.
            dmb.InstructionListItems[nop] = InstructionModifier.GlobalNop;
            new DmbAssembler().RecompileBody(dmb, 0);

            var expected = Code(false);
            Assert.Equal(expected.ToArray(), body.Code);
            Assert.Equal(new[] { expected["from"], expected["to"], expected["target"] },
                new[] { exception.From, exception.To, exception.Target }.Select(offset => (int)offset));
            // The code reads only registers 0 to 2, yet the count stays 10, so reassembly does not
            // shrink it.
            Assert.Equal(10u, body.LocalCount.Value);
            Assert.Equal(2u, body.MaxScopeDepth.Value);
            // One value at most is on the stack; the graph's estimate adds block peaks along a path.
            Assert.InRange(body.MaxStack.Value, 1u, 6u);
        }

        /// <summary>
        /// try { return foo(); } catch (e) { return null; }: the range ends right after the
        /// return. A NEED_REST method whose code reads register 0 only keeps register 1.
        /// </summary>
        [Fact]
        public void ReassemblyKeepsTheCallInItsTryRangeAndNeverLowersTheLocalCount()
        {
            Program.InitUtils();
            var builder = new AbcBuilder();
            var code = new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope)
                .Mark("from").Emit(Op.GetLocal0).Emit(Op.CallProperty, builder.QName("", "foo"), 0).Mark("return").Emit(Op.ReturnValue)
                .Mark("target").Emit(Op.Pop).Emit(Op.PushNull).Emit(Op.ReturnValue);
            var body = builder.Body(builder.Method(), code.ToArray(), 0, 1, 0);
            // To starts at the handler, so the returnvalue lies inside the range. After reassembly
            // To is expected at the returnvalue's own offset, still past the callproperty, while
            // the code bytes stay the same.
            var exception = new ExceptionInfo { From = (U30)(uint)code["from"], To = (U30)(uint)code["target"], Target = (U30)(uint)code["target"] };
            body.Exceptions.Add(exception);
            var rest = builder.Method();
            // This method gets flag 0x04. Its body declares two locals while its code reads only
            // register 0, and the count must stay 2.
            builder.Abc.Methods[rest].Flags = 0x04;
            var restBody = builder.Body(rest, new CodeWriter().Emit(Op.GetLocal0).Emit(Op.PushScope).Emit(Op.ReturnVoid).ToArray(), 0, 2, 0);

            foreach (var each in new[] { body, restBody })
            {
                // Each body is disassembled and recompiled in place with no instruction changed.
                new DmbAssembler().RecompileBody(new MethodBodyDisassembler().Disassemble(each, builder.Abc), 0);
            }

            Assert.Equal(code.ToArray(), body.Code);
            Assert.Equal(new[] { code["from"], code["return"], code["target"] },
                new[] { exception.From, exception.To, exception.Target }.Select(offset => (int)offset));
            Assert.Equal(2u, restBody.LocalCount.Value);
        }

        /// <summary>
        /// A conditional branch to the label right after it: the entry block ends at the branch,
        /// and the label starts the next block.
        /// </summary>
        [Fact]
        public void ControlFlowGraphEndsABlockAtALabelAfterAConditionalBranch()
        {
            Program.InitUtils();
            var builder = new AbcBuilder();
            var code = new CodeWriter().Emit(Op.PushTrue).Branch(Op.IfTrue, "next").Mark("next")
                .PushByte(1).PushByte(2).Emit(Op.Pop).Emit(Op.Pop).Emit(Op.ReturnVoid);
            var body = builder.Body(builder.Method(), code.ToArray());

            var cfg = new ControlFlowGraph(new MethodBodyDisassembler().Disassemble(body, builder.Abc));

            // The entry block holds only pushtrue and iftrue.
            Assert.Equal(2, cfg.EntryBlock.Length);
            // The taken path and the fall-through both lead to next, so every successor begins at
            // list index 2, right after the two entry instructions.
            Assert.All(cfg.EntryBlock.Succs, next => Assert.Equal(2, next.StartIndex));
        }
    }
}
