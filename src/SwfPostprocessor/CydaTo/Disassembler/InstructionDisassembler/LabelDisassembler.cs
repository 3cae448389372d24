/*
 * Turns an AVM2 label opcode into a Label item named after its own address. The item is registered
 * in the labels dictionary only if that identifier is new.
 */
using System.Collections.Generic;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;


namespace SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler
{
    public class LabelDisassembler : InstructionDisassembler
    {
        public LabelDisassembler(MethodBodyDisassembler parser) : base(parser)
        {
        }

        public override bool CheckAndParse(uint addr, Avm2Command command, List<InstructionListItem> instructions, Dictionary<string, Label> labels, LabelUtil labelUtil)
        {
            if (command.OpCodeAsEnum != Op.Label)
                return false;

            var labelIdString = labelUtil.GetLabelIdString(addr);
            var label = new Label(labelIdString);
            // A marked address may already have received a label from ExistingLabelDisassembler.
            // The Label item is still appended, so the list can then hold two labels with the same
            // identifier.
            if(!labels.ContainsKey(labelIdString))
              labels.Add(labelIdString, label);
            instructions.Add(label);

            return true;
        }
    }
}
