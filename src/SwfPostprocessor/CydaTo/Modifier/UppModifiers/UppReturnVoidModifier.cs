/*
 * Replaces an UReturnVoid call sequence with a real returnvoid, or with a no-op when a returnvoid
 * already follows it, so the method does not get two returns in a row.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	public class UppReturnVoidModifier : UppInstructionModifier {

		const string CallName = "public::UReturnVoid";

		public override bool CheckWantCall(string call) {
			return call == CallName;
		}

		/// <summary>
		/// Debug sequences span four items and release sequences two. The last slot gets the
		/// result, and the item just past the sequence is checked for an existing ReturnVoid.
		/// </summary>
		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			InstructionListItem opToUse = Translator.ToCommand((byte)Op.ReturnVoid);

			if (isDebug) {
				Avm2Command ret = instructions[index + 4] as Avm2Command;
				if (ret != null) {
					if (ret.OpCodeAsEnum == Op.ReturnVoid) {
						opToUse = GlobalNop;
					}
				}
				instructions[index] = GlobalNop;
				instructions[index + 1] = GlobalNop;
				instructions[index + 2] = GlobalNop;
				instructions[index + 3] = opToUse;

			} else {
				Avm2Command ret = instructions[index + 2] as Avm2Command;
				if (ret != null) {
					if (ret.OpCodeAsEnum == Op.ReturnVoid) {
						opToUse = GlobalNop;
					}
				}
				instructions[index] = GlobalNop;
				instructions[index + 1] = opToUse;
			}
			return true;
		}
	}
}
