/*
 * Fuses a CallProperty whose result is immediately popped into CallPropertyVoid. The new command
 * copies every parameter of the call in order, the call slot takes the new command, and the Pop
 * slot becomes the shared no-op.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.GeneralModifiers
{
	public class TransformCallPropPopToCallPropVoid : InstructionModifier
	{
		public override bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			if (command.OpCodeAsEnum == Op.CallProperty)
			{
				var next = GetCommandAtIndexAsOp(instructions, index + 1, Op.Pop);
				if (next != null)
				{
					var callpropvoid = Translator.ToCommand((byte)Op.CallPropertyVoid);
					foreach (var parameter in command.Parameters)
					{
						callpropvoid.Parameters.Add(parameter);
					}
					instructions[index] = callpropvoid;
					instructions[index + 1] = GlobalNop;
					return true;
				}
			}
			return false;
		}
	}
}
