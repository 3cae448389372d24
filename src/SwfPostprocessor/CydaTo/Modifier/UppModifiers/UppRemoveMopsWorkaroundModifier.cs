/*
 * Finds the local that holds zero, as announced by an IdentifyZero call, records its register
 * number for UppMemoryModifier, and blanks the call sequence.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	public class UppRemoveMopsWorkaroundModifier : UppInstructionModifier {

		const string CallName = "public::IdentifyZero";
		bool _hasCall;
		public UppRemoveMopsWorkaroundModifier() {

		}

		/// <summary>
		/// False before the call is seen and after Reset, which sets ZeroLocal to -1.
		/// </summary>
		public bool HasFoundZeroReg {
			get { return _hasCall && ZeroLocal != -1; }
		}

		public int ZeroLocal { get; private set; }

		/// <summary>
		/// The assignment runs on every check, so _hasCall reflects only the most recently checked
		/// name.
		/// </summary>
		public override bool CheckWantCall(string call) {
			return _hasCall = (call == CallName);
		}

		/// <summary>
		/// The getlocal sits one slot after index in release builds and two in debug builds, and
		/// debug also drops a trailing Pop. Everything from index through the call is then blanked.
		/// </summary>
		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			if (isDebug) {
				Avm2Command getlocal = instructions[index + 2] as Avm2Command;
				if (getlocal != null) {
					ZeroLocal = getlocal.GetLocal();
				}
				Avm2Command pop = instructions[callCommandIndex + 1] as Avm2Command;
				if (pop != null) {
					if (pop.OpCodeAsEnum == Op.Pop) {
						instructions[callCommandIndex + 1] = GlobalNop;
					}
				}
			} else {
				Avm2Command getlocal = instructions[index + 1] as Avm2Command;
				if (getlocal != null) {
					ZeroLocal = getlocal.GetLocal();
				}
			}

			for (int i = index; i <= callCommandIndex; i++) {
				instructions[i] = GlobalNop;
			}
			return true;
		}

		public void Reset() {
			_hasCall = false;
			ZeroLocal = -1;
		}

		public bool CanEarlyOut() {
			return _hasCall;
		}
	}
}
