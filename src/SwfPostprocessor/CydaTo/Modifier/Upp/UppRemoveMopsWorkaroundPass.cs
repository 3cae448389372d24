using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Modifier.UppModifiers;

namespace SwfPostprocessor.CydaTo.Modifier.Upp
{
	/// <summary>
	/// Finds the IdentifyZero marker and removes it, keeping the zero register for the memory
	/// modifier of the main pass.
	/// </summary>
	public class UppRemoveMopsWorkaroundPass : InstructionModifierPass
	{
		public UppRemoveMopsWorkaroundModifier WorkaroundModifier = new UppRemoveMopsWorkaroundModifier();

		public UppRemoveMopsWorkaroundPass(DisassemblyModifier dm) : base(dm)
		{
		}

		public override void SetDmb(DisassembledMethodBody dmb)
		{
			WorkaroundModifier.Reset();
		}

		/// <summary>
		/// Only the first call after a marker belongs to it. The pass stops at the first hit, as a
		/// later CheckWantCall would clear what the hit found.
		/// </summary>
		public override bool DoPass(List<InstructionListItem> instructions, Dictionary<string, Label> labels, Abc46 abc)
		{
			for (var i = 0; i < instructions.Count; i++)
			{
				var instruction = InstructionListUtil.GetInstructionAtIndexAsCommand(instructions, i);
				if (instruction == null || !UppModifierPassUtil.CommandIsUppStart(instruction, abc))
				{
					continue;
				}

				var callCommandIndex = UppModifierPassUtil.FindNextCallPropOrCallPropVoid(instructions, i);
				if (callCommandIndex == -1)
				{
					break;
				}

				var callString = NameUtil.ResolveMultiname(abc, (U30)((Avm2Command)instructions[callCommandIndex]).Parameters[0]);
				if (!WorkaroundModifier.CheckWantCall(callString))
				{
					continue;
				}

				var isDebug = UppModifierPassUtil.CommandIsDebug(instruction, instructions, i);
				WorkaroundModifier.Modify(instruction, instructions[callCommandIndex] as Avm2Command, i, callCommandIndex, isDebug, abc, instructions, labels);
				if (WorkaroundModifier.CanEarlyOut())
				{
					return true;
				}
			}
			return false;
		}
	}
}
