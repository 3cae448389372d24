using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier
{
	/// <summary>
	/// Abstract pass over one method body's instruction list. SetDmb receives the method body, and
	/// DoPass rewrites the list and returns whether it changed anything. The owning
	/// DisassemblyModifier is kept for subclasses.
	/// </summary>
	public abstract class InstructionModifierPass
	{
		protected DisassemblyModifier DisassemblyModifier;

		public InstructionModifierPass(DisassemblyModifier dm)
		{
			this.DisassemblyModifier = dm;
		}

		public abstract void SetDmb(DisassembledMethodBody dmb);

		public abstract bool DoPass(List<InstructionListItem> instructions, Dictionary<string, Label> labels, Abc46 abc);
	}
}
