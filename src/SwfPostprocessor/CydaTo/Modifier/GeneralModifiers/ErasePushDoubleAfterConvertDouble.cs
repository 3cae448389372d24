/*
 * Overwrites a ConvertToDouble that directly follows a PushDouble with the shared no-op, since the
 * pushed constant is already a double; returns true only when that replacement was made.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.GeneralModifiers
{
	class ErasePushDoubleAfterConvertDouble : InstructionModifier
	{
		public override bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			if (command.OpCodeAsEnum == Op.PushDouble)
			{
				var lookAhead = GetCommandAtIndexAsOp(instructions, index + 1, Op.ConvertToDouble);
				if (lookAhead != null)
				{
					instructions[index + 1] = GlobalNop;
					return true;
				}
			}

			return false;
		}
	}
}
