/*
 * Fallback converter that appends the command as it is and reports it handled.
 */
using System.Collections.Generic;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler
{
    /// <summary>
    /// The last converter: adds any command as it is.
    /// </summary>
    public class NoChangeDisassembler : InstructionDisassembler
    {
        public NoChangeDisassembler(MethodBodyDisassembler parser) : base(parser)
        {
        }

        public override bool CheckAndParse(uint addr, Avm2Command command, List<InstructionListItem> instructions, Dictionary<string, Label> labels, LabelUtil labelUtil)
        {
            // It accepts every command, so it only makes sense once the more specific converters
            // have had their turn.
            instructions.Add(command);
            return true;
        }
    }
}
