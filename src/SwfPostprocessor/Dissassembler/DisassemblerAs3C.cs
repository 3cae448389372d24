/*
 * Produces a text listing of method bodies. Parse walks the bodies of every DoAbc block, skips
 * those whose name fails the filter, and writes a header and optionally the frame sizes.
 * AppendInstructions then decodes each body's bytes one command at a time, and GetOperands renders
 * each command's operands. Everything goes into one builder that Parse clears first, and
 * EmitToConsole or EmitToStream write it out afterwards, so they show only the latest Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SwfLibrary;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Assembler;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.Dissassembler
{
    /// <summary>
    /// Lists the method bodies of a file instruction by instruction, with operands resolved.
    /// </summary>
    public class DisassemblerAs3C
    {
        /// <summary>
        /// Shared by Parse and the emit methods; before any Parse they write an empty text.
        /// </summary>
        private readonly StringBuilder _text = new StringBuilder();

        /// <summary>
        /// Builds the text; with a classDef only the bodies whose name contains it are listed.
        /// </summary>
        public void Parse(SwfFormat swf, string classDef, bool emitBodyInfo, bool emitAddressInfo)
        {
            _text.Clear();
            foreach (var abc in swf.GetAbcs().Select(doAbc => doAbc.Abc))
            {
                foreach (var body in abc.MethodBodies)
                {
                    var name = MethodBodyUtil.GetMethodBodyName(new DisassembledMethodBody(body, abc));
                    // An empty classDef lists every body; with a filter, a body without a name is
                    // skipped as well.
                    if (classDef != string.Empty && (name == null || !name.Contains(classDef)))
                    {
                        continue;
                    }
                    // A nameless body is headed by "method " and body.Method.
                    _text.AppendLine(name ?? "method " + body.Method);
                    if (emitBodyInfo)
                    {
                        // For the test file's run body this reads "maxstack 2 locals 1 scopedepth
                        // 0-1 exceptions 0".
                        _text.AppendFormat("  maxstack {0} locals {1} scopedepth {2}-{3} exceptions {4}",
                            body.MaxStack, body.LocalCount, body.InitScopeDepth, body.MaxScopeDepth, body.Exceptions.Count).AppendLine();
                    }
                    AppendInstructions(body, abc, emitAddressInfo);
                }
            }
        }

        private void AppendInstructions(MethodBodyInfo body, Abc46 abc, bool emitAddressInfo)
        {
            // Each body gets its own disassembler; the loop relies on each MoveToNextCommand
            // moving CurrentCodeAddr past the command it returns, so it ends at the code's length.
            var parser = new MethodBodyDisassembler { CurrentCode = body.Code };
            while (parser.CurrentCodeAddr < body.Code.Length)
            {
                // Read before the move because it is the command's start: it is printed as the
                // address and serves as the origin of branch offsets.
                var address = parser.CurrentCodeAddr;
                var command = parser.MoveToNextCommand();
                _text.Append("  ");
                if (emitAddressInfo)
                {
                    _text.Append(address).Append(' ');
                }
                _text.Append(command.StringRepresentation);
                // GetOperands is a lazy iterator; ToList runs it once so the count and the join
                // use the same items.
                var operands = GetOperands(command, address, abc).ToList();
                if (operands.Count > 0)
                {
                    _text.Append(' ').Append(string.Join(", ", operands));
                }
                _text.AppendLine();
            }
        }

        /// <summary>
        /// Names for multiname operands, the text for strings, target addresses for offsets and
        /// the number for anything else.
        /// </summary>
        private static IEnumerable<string> GetOperands(Avm2Command command, uint address, Abc46 abc)
        {
            for (var i = 0; i < command.Parameters.Count; i++)
            {
                var parameter = command.Parameters[i];
                if (parameter is S24)
                {
                    // Branches count from the end of their operand, lookupswitch from its opcode.
                    var origin = command.OpCodeAsEnum == Op.LookupSwitch ? address : address + 4;
                    // Example: a Jump at 11 ends its operand at 15, so offset 0 prints ->15; a
                    // lookupswitch at 17 with offset 8 prints ->25.
                    yield return "->" + (origin + ((S24)parameter).Value);
                }
                else if (i == 0 && parameter is U30 && IsMultinameOp(command.OpCodeAsEnum))
                {
                    // Only the first operand of these ops is a multiname index; a later U30 such
                    // as callpropvoid's argument count falls through to the plain number, giving
                    // "public::trace, 1".
                    yield return NameUtil.ResolveMultiname(abc, (U30)parameter);
                }
                else if (i == 0 && (command.OpCodeAsEnum == Op.PushString || command.OpCodeAsEnum == Op.DebugFile))
                {
                    // The first operand indexes the string table and is printed in quotes, e.g.
                    // DebugFile "Main.as".
                    yield return "\"" + abc.ConstantPool.StringTable[(int)(U30)parameter] + "\"";
                }
                else
                {
                    // Also covers a lookupswitch's stored case count, the 0 in "->25, 0, ->25".
                    yield return parameter.ToString();
                }
            }
        }

        private static bool IsMultinameOp(Op op)
        {
            switch (op)
            {
                case Op.GetSuper:
                case Op.SetSuper:
                case Op.CallSuper:
                case Op.CallProperty:
                case Op.CallPropertyLex:
                case Op.CallSuperVoid:
                case Op.CallPropertyVoid:
                case Op.ConstructProperty:
                case Op.GetDescendants:
                case Op.FindPropertyStrict:
                case Op.FindProperty:
                case Op.GetLex:
                case Op.SetProperty:
                case Op.GetProperty:
                case Op.InitProperty:
                case Op.DeleteProperty:
                case Op.Coerce:
                case Op.AsType:
                case Op.IsType:
                    return true;
                default:
                    return false;
            }
        }

        public void EmitToConsole()
        {
            Console.Write(_text.ToString());
        }

        public void EmitToStream(Stream stream)
        {
            // GetBytes adds no BOM; the bytes go in at the stream's current position, and the
            // stream is left open.
            var bytes = Encoding.UTF8.GetBytes(_text.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
