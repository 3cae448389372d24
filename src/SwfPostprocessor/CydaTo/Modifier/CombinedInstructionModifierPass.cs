using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Modifier
{
	/// <summary>
	/// Offers every command of the list to each of its modifiers in turn.
	/// </summary>
	public class CombinedInstructionModifierPass : InstructionModifierPass
	{
		public InstructionModifier[] Modifiers { get; private set; }

		public CombinedInstructionModifierPass(DisassemblyModifier dm) : base(dm)
		{
		}

		public CombinedInstructionModifierPass(DisassemblyModifier dm, InstructionModifier[] modifiers) : base(dm)
		{
			SetModifiers(modifiers);
		}

		public void SetModifiers(InstructionModifier[] modifiers)
		{
			Modifiers = modifiers;
		}

		public override void SetDmb(DisassembledMethodBody dmb)
		{
			foreach (var modifier in Modifiers)
			{
				modifier.Dmb = dmb;
			}
		}

		/// <summary>
		/// Each modifier sees the command that stands at the index after the ones before it ran.
		/// </summary>
		public override bool DoPass(List<InstructionListItem> instructions, Dictionary<string, Label> labels, Abc46 abc)
		{
			var hasAnyModified = false;
			for (var i = 0; i < instructions.Count; i++)
			{
				foreach (var modifier in Modifiers)
				{
					var command = instructions[i] as Avm2Command;
					if (command != null && modifier.CheckAndModify(abc, command, instructions, i, labels))
					{
						hasAnyModified = true;
					}
				}
			}
			return hasAnyModified;
		}
	}
}
