using System.Collections.Generic;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.InstructionList
{
    /// <summary>
    /// One entry of a disassembled method: a command, a label, a switch, exception markers or a
    /// removed instruction.
    /// </summary>
    public class InstructionListItem
    {
    }

    /// <summary>
    /// A jump target. Setting Address, which the assembler does as it writes the label, makes
    /// HasAddress true.
    /// </summary>
    public class Label : InstructionListItem
    {
        public string Identifier;
        public bool IsAsmLabel;
        public bool Referenced;
        private uint _address;

        public Label(string identifier)
        {
            Identifier = identifier;
        }

        public bool HasAddress { get; private set; }

        public uint Address
        {
            get { return _address; }
            set
            {
                _address = value;
                HasAddress = true;
            }
        }
    }

    /// <summary>
    /// A lookupswitch with its targets as label ids. Count is the case count as stored, so Labels
    /// holds Count + 1 ids.
    /// </summary>
    public class LookupSwitchMarkerItem : InstructionListItem
    {
        public Avm2Command Command;
        public uint Address;
        public string DefaultLabelId;
        public List<string> Labels = new List<string>();
        public uint Count;
    }

    /// <summary>
    /// The exception range boundaries that stand at one address.
    /// </summary>
    public class AsExceptionMarkerItem : InstructionListItem
    {
        public List<AsExceptionMarker> Markers;
    }

    /// <summary>
    /// An instruction a modifier removed; the assembler drops it.
    /// </summary>
    public class NoPInstruction : InstructionListItem
    {
    }

    public class InstructionListUtil
    {
        public static Avm2Command GetInstructionAtIndexAsCommand(List<InstructionListItem> instructions, int index)
        {
            return instructions[index] as Avm2Command;
        }
    }
}
