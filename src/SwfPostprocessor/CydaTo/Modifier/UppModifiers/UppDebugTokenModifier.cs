/*
 * Erases a UDebugToken statement: each slot from the marker lookup through its call becomes
 * GlobalNop, and in debug the pop after the call goes as well.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// Removes the UDebugToken statement whole, from the marker through the call.
	/// </summary>
	public class UppDebugTokenModifier : UppInstructionModifier {

		const string CallName = "public::UDebugToken";

		public override bool CheckWantCall(string call) {
			return call == CallName;
		}

		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			// The bound is inclusive, so the call and the arguments pushed before it go too;
			// unlike the other modifiers, nothing takes the call's slot.
			for (int i = index; i <= callCommandIndex; i++) {
				instructions[i] = GlobalNop;
			}
			RemoveDebugPop(instructions, callCommandIndex, isDebug);
			return true;
		}
	}
}
