using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// Replaces the UConvU marker with convert_u of its argument; the result stays on the stack.
	/// </summary>
	public class UppConvUModifier : UppInstructionModifier {

		const string CallName = "public::UConvU";

		public override bool CheckWantCall(string call) {
			return call == CallName;
		}

		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			ReplaceMarker(instructions, index, callCommandIndex, isDebug, Translator.ToCommand((byte)Op.ConvertToUInt));
			return true;
		}
	}
}
