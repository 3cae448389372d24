using System.Collections.Generic;
using SwfPostprocessor.CydaTo.Disassembler;

namespace SwfPostprocessor.CydaTo.Modifier
{
	/// <summary>
	/// Runs a method body through its passes in the order they were added.
	/// </summary>
	public class DisassemblyModifier
	{
		private readonly List<InstructionModifierPass> _passes = new List<InstructionModifierPass>();

		public void AddPass(InstructionModifierPass pass)
		{
			_passes.Add(pass);
		}

		public void Modify(DisassembledMethodBody dmb)
		{
			foreach (var pass in _passes)
			{
				pass.SetDmb(dmb);
				var hasModified = pass.DoPass(dmb.InstructionListItems, dmb.Labels, dmb.Abc);
				OnPassDone(pass, hasModified);
			}
		}

		public virtual void OnPassDone(InstructionModifierPass pass, bool hasModified)
		{
		}

		public virtual void PrintStats()
		{
		}
	}
}
