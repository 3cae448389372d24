/*
 * Holds two peephole rewrites keyed on FindPropertyStrict. One turns FindPropertyStrict directly
 * followed by GetProperty into a single GetLex. The other replaces a call through the name
 * public::__convtouint with a ConvertToUInt opcode.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.GeneralModifiers
{
    public class TransformFindGetPropToGetLex : InstructionModifier
    {
		public override bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			if (command.OpCodeAsEnum == Op.FindPropertyStrict)
			{
				var getProperty = GetCommandAtIndexAsOp(instructions, index + 1, Op.GetProperty);
				if (getProperty != null)
				{
					var lex = Translator.ToCommand((byte)Op.GetLex);
					// The GetLex takes its multiname from the GetProperty, not from the
					// FindPropertyStrict.
					lex.Parameters.Add(getProperty.Parameters[0]);

					instructions[index] = lex;
					instructions[index + 1] = GlobalNop;
					return true;
				}
			}
			return false;
		}
    }

	public class TransformToUInt : InstructionModifier
	{
		public override bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			if (command.OpCodeAsEnum == Op.FindPropertyStrict)
			{
				var lookAhead = SwfLibrary.Abc.Utils.NameUtil.ResolveMultiname(abc, (SwfLibrary.Types.U30)command.Parameters[0]);
				if (lookAhead == "public::__convtouint")
				{
					// Expected shape is the find at index, the pushed argument at index+1 and the
					// call at index+2. The find becomes a no-op and the call becomes
					// ConvertToUInt.
					var secondLook = instructions[index + 2] as Avm2Command;
					if (secondLook != null && secondLook.OpCodeAsEnum == Op.CallProperty)
					{
						instructions[index] = GlobalNop;
						instructions[index + 2] = Translator.ToCommand((byte)Op.ConvertToUInt);
					}
				}
			}
			// False is returned even when the rewrite above was made.
			return false;
		}
	}
}
