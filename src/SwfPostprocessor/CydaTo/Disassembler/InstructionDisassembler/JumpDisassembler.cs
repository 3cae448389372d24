/*
 * Recognises AVM2 conditional and unconditional jump commands. It rewrites their first parameter,
 * a signed 24-bit byte offset, into the label identifier string of the target address, then
 * appends the command to the instruction list. Returning true tells the caller that the command is
 * consumed.
 */
using System.Collections.Generic;
using SwfLibrary.Types;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;


namespace SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler
{
    public class JumpDisassembler : InstructionDisassembler
    {
        public JumpDisassembler(MethodBodyDisassembler parser)
            : base(parser)
        {
        }

        public override bool CheckAndParse(uint addr, Avm2Command command, List<InstructionListItem> instructions, Dictionary<string, Label> labels, LabelUtil labelUtil)
        {
            if (!ShouldConvertToJump(command))
                return false;

            ConvertToJumpInstruction(command, addr, instructions, labelUtil);
            return true;
        }

        private static bool ShouldConvertToJump(Avm2Command command)
        {
            // Fifteen opcodes qualify. Lookupswitch and return opcodes are not among them, so
            // other converters handle those.
            switch (command.OpCodeAsEnum)
            {
                case Op.IfNotLowerThan:
                case Op.IfNotLowerEqual:
                case Op.IfNotGreaterThan:
                case Op.IfNotGreaterEqual:
                case Op.Jump:
                case Op.IfTrue:
                case Op.IfFalse:
                case Op.IfEqual:
                case Op.IfNotEqual:
                case Op.IfLowerThan:
                case Op.IfLessEqual:
                case Op.IfGreaterThan:
                case Op.IfGreaterEqual:
                case Op.IfStrictEqual:
                case Op.IfStrictNotEqual:
                    return true;
                default: return false;
            }
        }

        private static void ConvertToJumpInstruction(Avm2Command command, uint addr, ICollection<InstructionListItem> instructions, LabelUtil labelUtil)
        {
            var offset = (S24)command.Parameters[0];
            // The offset is relative to the end of the instruction: one opcode byte plus the
            // operand's own byte length. Example: a jump at address 10 with a 3-byte offset of 5
            // targets 10 + 1 + 3 + 5 = 19.
            var labelIdString = labelUtil.GetLabelIdString(addr + 1 + offset.Length + offset.Value);
            // From here on the parameter is a label id string, and the control flow graph reads it
            // as one.
            command.Parameters[0] = labelIdString;
            instructions.Add(command);
        }
    }
}
