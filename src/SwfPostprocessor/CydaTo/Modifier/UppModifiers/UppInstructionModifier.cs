using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// The base of the modifiers that rewrite UPPReplace marker calls, with the steps they share.
	/// </summary>
	public class UppInstructionModifier : InstructionModifier {
		/// <summary>
		/// Clears the marker lookup, and in debug the getproperty after it, and puts the
		/// replacement in the call's slot.
		/// </summary>
		protected void ReplaceMarker(List<InstructionListItem> instructions, int index, int callCommandIndex, bool isDebug, InstructionListItem replacement) {
			instructions[index] = GlobalNop;
			if (isDebug) {
				instructions[index + 1] = GlobalNop;
			}
			instructions[callCommandIndex] = replacement;
		}

		/// <summary>
		/// Clears the pop that drops a debug call's result.
		/// </summary>
		protected void RemoveDebugPop(List<InstructionListItem> instructions, int callCommandIndex, bool isDebug) {
			if (isDebug && GetCommandAtIndexAsOp(instructions, callCommandIndex + 1, Op.Pop) != null) {
				instructions[callCommandIndex + 1] = GlobalNop;
			}
		}

		/// <summary>
		/// The label name is the last argument, pushed as a string right before the call; the push
		/// is cleared.
		/// </summary>
		protected string TakeLabelName(Abc46 abc, List<InstructionListItem> instructions, int callCommandIndex) {
			var pushString = (Avm2Command)instructions[callCommandIndex - 1];
			instructions[callCommandIndex - 1] = GlobalNop;
			return GetPushStringString(abc, (U30)pushString.Parameters[0]).ToString();
		}
	}
}
