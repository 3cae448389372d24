/*
 * Drops a redundant conversion that directly follows a memory load. After an integer load (Li8,
 * Li16, Li32) a ConvertToInt is overwritten with the shared no-op, and after a float load (Lf32,
 * Lf64) a ConvertToDouble is.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Constants;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Modifier.GeneralModifiers
{
	public class EraseConversionAfterMops : InstructionModifier
	{
		public override bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			var hasModified = false;
			switch (command.OpCodeAsEnum)
			{
				case Translation.Op.Li8:
				case Translation.Op.Li16:
				case Translation.Op.Li32:
					var nextConversionToInt = GetCommandAtIndexAsOp(instructions, index + 1, Translation.Op.ConvertToInt);
					if (nextConversionToInt != null)
					{
						hasModified = true;
					}
					break;
				case Translation.Op.Lf32:
				case Translation.Op.Lf64:
					var nextConversionToDouble = GetCommandAtIndexAsOp(instructions, index + 1, Translation.Op.ConvertToDouble);
					if (nextConversionToDouble != null)
					{
						hasModified = true;
					}
					break;
				default:
					break;
			}
			// The conversion slot is overwritten rather than removed, so the list length and every
			// other index, including the caller's own index, stay unchanged.
			if(hasModified)
				instructions[index + 1] = GlobalNop;
			return hasModified;
		}
	}
}
