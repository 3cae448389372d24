using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// Replaces the ULabel marker with a label of the given name, written as an OP_label so that
	/// backward jumps may land on it.
	/// </summary>
	public class UppLabelModifier : UppInstructionModifier {

		const string CallName = "public::ULabel";

		public override bool CheckWantCall(string call) {
			return call == CallName;
		}

		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			var label = new Label(TakeLabelName(abc, instructions, callCommandIndex)) { IsAsmLabel = true };
			labels[label.Identifier] = label;
			ReplaceMarker(instructions, index, callCommandIndex, isDebug, label);
			RemoveDebugPop(instructions, callCommandIndex, isDebug);
			return true;
		}
	}
}
