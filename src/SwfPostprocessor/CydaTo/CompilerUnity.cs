using System.Linq;
using SwfLibrary;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfPostprocessor.CydaTo.Assembler;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.Modifier;
using SwfPostprocessor.CydaTo.Modifier.Upp;

namespace SwfPostprocessor.CydaTo
{
    /// <summary>
    /// Disassembles every method body of the file, runs it through the modifier and assembles it
    /// again.
    /// </summary>
    public class CompilerUnity
    {
        private readonly SwfFormat _swf;
        private readonly bool _nativeSkip;
        private readonly DisassemblyModifier _modifier;

        public CompilerUnity(SwfFormat swf, ModifierMode modifierMode, bool nativeSkip, bool removeMopsWorkaround)
        {
            _swf = swf;
            _nativeSkip = nativeSkip;
            // ModifierMode.New, the only mode, runs the UPP passes.
            _modifier = new UppDissassemblyModifier(removeMopsWorkaround);
        }

        public void Compile()
        {
            var disassembler = new MethodBodyDisassembler();
            var assembler = new DmbAssembler();
            foreach (var abc in _swf.GetAbcs().Select(doAbc => doAbc.Abc))
            {
                if (_nativeSkip && !HasUppMarkers(abc))
                {
                    continue;
                }
                for (var i = 0; i < abc.MethodBodies.Count; i++)
                {
                    MethodBodyDisassembler.CurrentBodyIndex = i;
                    var dmb = disassembler.Disassemble(abc.MethodBodies[i], abc);
                    _modifier.Modify(dmb);
                    assembler.RecompileBody(dmb, i);
                    dmb.Dispose();
                }
            }
            _modifier.PrintStats();
        }

        /// <summary>
        /// Code the exporter wrote names the marker class; other code, such as the natively
        /// compiled engine, does not.
        /// </summary>
        private static bool HasUppMarkers(Abc46 abc)
        {
            return abc.ConstantPool.MultinameTable.Any(multiname => NameUtil.ResolveMultiname(abc, multiname) == UppModifierPassUtil.GlobalNs);
        }
    }
}
