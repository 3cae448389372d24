/*
 * Adds a Label item in front of a command whose address the LabelUtil has marked, once per label
 * identifier, so that jumps rewritten to that address's label id have a label to land on.
 */
using System.Collections.Generic;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler
{
    public class ExistingLabelDisassembler : InstructionDisassembler
    {
        public ExistingLabelDisassembler(MethodBodyDisassembler parser)
            : base(parser)
        {
        }

        public override bool CheckAndParse(uint addr, Avm2Command command, List<InstructionListItem> instructions, Dictionary<string, Label> labels, LabelUtil labelUtil)
        {
            if (!ShouldConvertToLabel(addr, labels, labelUtil))
                return false;

            var labelIdString = labelUtil.GetLabelIdString(addr);
            var label = new Label(labelIdString);
            labels.Add(labelIdString, label);
            instructions.Add(label);

            // The result is false whether or not a label was added, so a caller that stops at the
            // first true still passes the same command on to be emitted after its label.
            return false; //This is a command "queue" and we don't explicit skip! This way, the following instructions stay in our queue.
        }

        private static bool ShouldConvertToLabel(uint addr, IDictionary<string, Label> labels, LabelUtil labelUtil)
        {
            // The ContainsKey test keeps a second label for an address that already has one out of
            // the dictionary, where Add would throw on the duplicate key.
            return labelUtil.IsMarked(addr) && !labels.ContainsKey(labelUtil.GetLabelIdString(addr));
        }
    }
}
