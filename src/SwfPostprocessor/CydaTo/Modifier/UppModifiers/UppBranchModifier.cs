/*
 * Turns a marker call of one configured name into one branch instruction. Modify takes the label
 * name from the string pushed just before the call and makes it the branch's only parameter. It
 * then clears the marker lookup, puts the branch in the call's slot and, in debug, clears the pop
 * after it.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// Replaces a branch marker with the branch op, whose parameter is the target label's name.
	/// </summary>
	public class UppBranchModifier : UppInstructionModifier {
		readonly string _callName;
		readonly Op _op;

		public UppBranchModifier(string callName, Op op) {
			_callName = callName;
			_op = op;
		}

		public override bool CheckWantCall(string call) {
			return call == _callName;
		}

		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			var branch = Translator.ToCommand((byte)_op);
			// The name is taken before ReplaceMarker writes any slot.
			branch.Parameters.Add(TakeLabelName(abc, instructions, callCommandIndex));
			ReplaceMarker(instructions, index, callCommandIndex, isDebug, branch);
			RemoveDebugPop(instructions, callCommandIndex, isDebug);
			return true;
		}
	}
}
