/*
 * Converts a lookupswitch into a LookupSwitchMarkerItem whose default and case targets are label
 * ids. Any other command is declined by returning false, so another converter can take it.
 */
using System.Collections.Generic;
using SwfLibrary.Types;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler
{
    /// <summary>
    /// Turns a lookupswitch into a marker item naming its targets, whose offsets count from the
    /// lookupswitch opcode itself.
    /// </summary>
    public class LookupSwitchDisassembler : InstructionDisassembler
    {
        public LookupSwitchDisassembler(MethodBodyDisassembler parser) : base(parser)
        {
        }

        public override bool CheckAndParse(uint addr, Avm2Command command, List<InstructionListItem> instructions, Dictionary<string, Label> labels, LabelUtil labelUtil)
        {
            if (command.OpCodeAsEnum != Op.LookupSwitch)
                return false;

            // With the opcode at 100 and an offset of -20, the target label is for address 80.
            var item = new LookupSwitchMarkerItem
            {
                Command = command,
                Address = addr,
                DefaultLabelId = labelUtil.GetLabelIdString(addr + ((S24)command.Parameters[0]).Value),
                Count = ((U30)command.Parameters[1]).Value
            };
            // Operands 0 and 1 are the default offset and the case count. The rest are count + 1
            // case offsets, so a count of 2 adds three labels.
            for (var i = 2; i < command.Parameters.Count; i++)
            {
                item.Labels.Add(labelUtil.GetLabelIdString(addr + ((S24)command.Parameters[i]).Value));
            }
            instructions.Add(item);
            return true;
        }
    }
}
