/*
 * Rewrites a generic Add into an integer add when both operands directly before it are single
 * int-producing pushes, and into IncrementInt when one of them is the byte constant 1. An operand
 * qualifies if it is an integer push or a GetLocal of a register that the register-type array
 * marks as IntReg. That array arrives through SetRegInfo and is only read here.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Modifier.UppModifiers;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Modifier.GeneralModifiers
{
	public class TransformAddToAddI : InstructionModifier
	{
		/// <summary>
		/// Null until SetRegInfo is called; IsGetLocalInt indexes it for any GetLocal of register 1
		/// or higher.
		/// </summary>
		private UppRegsModifier.RegType[] _localRegisterType;

		public override bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			if (command.OpCodeAsEnum == Op.CallMethod)
			{
				InstructionListPrinter.PrintFromTo(instructions, abc, index, index + 10);
			}
			if (command.OpCodeAsEnum == Op.Add)
			{
				// prevCommand inspects index-1 and prevPrevCommand inspects index-2; if either is
				// null the Add stays untouched and false is returned.
				var prevCommand = FindAddStack(index, instructions, abc);
				var prevPrevCommand = FindAddStack(index - 1, instructions, abc);

				if (prevCommand != null && prevPrevCommand != null)
				{
					var prevIsPushByteOne = OpIsPushByteOne(prevCommand);
					var prevPrevIsPushByteOne = OpIsPushByteOne(prevPrevCommand);
					if (prevIsPushByteOne || prevPrevIsPushByteOne)
					{
						// Example: for pushbyte 1, getlocal2, add, the pushbyte at index-2 is
						// nopped and the add becomes IncrementInt applied to getlocal2. If both
						// operands are 1, only index-1 is nopped, leaving one 1 to be incremented
						// to 2.
						instructions[index] = Translator.ToCommand((byte)Op.IncrementInt);
						if (prevIsPushByteOne)
						{
							instructions[index - 1] = GlobalNop;
							return true;
						}
						instructions[index - 2] = GlobalNop;
						return true;
					}
					instructions[index] = Translator.ToCommand((byte)Op.AddInt);
					return true;
				}
			}
			return false;
		}

		private static bool OpIsPushByteOne(Avm2Command op)
		{
			return op.OpCodeAsEnum == Op.PushByte && (byte)op.Parameters[0] == 1;
		}

		private Avm2Command FindAddStack(int index, List<InstructionListItem> instructions, Abc46 abc)
		{
			var currentIndex = index - 1;
			var nextCommand = instructions[currentIndex] as Avm2Command;
			if (nextCommand == null)
			{
				return null;
			}

			// Requiring a net stack delta of exactly one limits candidates to instructions that
			// produce a single value.
			if (nextCommand.GetStackDelta() != 1)
			{
				return null;
			}

			return MightAddIntOnStack(nextCommand) ? nextCommand : null;
		}

		private bool MightAddIntOnStack(Avm2Command prevcommand)
		{
			return IsPushInt(prevcommand) || IsGetLocalInt(prevcommand);
		}

		private bool IsGetLocalInt(Avm2Command prevcommand)
		{
			if (IsGetLocal(prevcommand))
			{
				var localReg = prevcommand.GetLocal();
				// Register 0 has no slot; register n maps to slot n-1, so GetLocal2 reads slot 1.
				return localReg != 0 && _localRegisterType[localReg - 1] == UppRegsModifier.RegType.IntReg;
			}
			return false;
		}

		private static bool IsGetLocal(Avm2Command prevCommand)
		{
			switch (prevCommand.OpCodeAsEnum)
			{
				case Op.GetLocal0:
				case Op.GetLocal1:
				case Op.GetLocal2:
				case Op.GetLocal3:
				case Op.GetLocal:
					return true;
			}
			return false;
		}

		private static bool IsPushInt(Avm2Command prevcommand)
		{
			switch (prevcommand.OpCodeAsEnum)
			{
				case Op.PushByte:
				case Op.PushShort:
				case Op.PushInt:
				case Op.PushUInt:
					return true;
			}
			return false;
		}

		public void SetRegInfo(UppRegsModifier.RegType[] localRegisterTypes)
		{
			_localRegisterType = localRegisterTypes;
		}
	}
}
