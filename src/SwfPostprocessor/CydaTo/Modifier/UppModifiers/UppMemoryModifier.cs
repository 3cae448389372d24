/*
 * Rewrites calls to memory helper functions into single AVM2 domain-memory load, store and
 * sign-extend opcodes. CheckWantCall accepts a fixed set of public names. Modify then resolves the
 * call's multiname through GetOpCodeForMemCommand, blanks the one (release) or two (debug) items
 * starting at index, and puts the opcode in the call's slot. Along the way it strips a zero-byte
 * add around local 2. When enabled, it also strips getlocal-plus-add pairs on the zero local that
 * UppRemoveMopsWorkaroundModifier has found, so that modifier must already have handled the same
 * method.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	public class UppMemoryModifier : UppInstructionModifier {
		/// <summary>
		/// When true, Modify also blanks getlocal-of-zero-local plus add pairs found through the
		/// shared workaround modifier.
		/// </summary>
		readonly bool _removeMopsWorkAround;

		/// <summary>
		/// Supplies ZeroLocal and HasFoundZeroReg; its state is per method, so it must be the
		/// instance that handled that method's IdentifyZero call.
		/// </summary>
		readonly UppRemoveMopsWorkaroundModifier _workaroundModifier;

		public UppMemoryModifier(bool removeMopsWorkaround, UppRemoveMopsWorkaroundModifier workaroundModifier) {
			_removeMopsWorkAround = removeMopsWorkaround;
			_workaroundModifier = workaroundModifier;
		}

		const string PublicWriteint = "public::writeInt";
		const string PublicWritefloat = "public::writeFloat";
		const string PublicWriteshort = "public::writeShort";
		const string PublicWritebyte = "public::writeByte";
		const string PublicWritedouble = "public::writeDouble";
		const string PublicReadint = "public::readInt";
		const string PublicReadunsignedbyte = "public::readByte";
		const string PublicReadunsignedshort = "public::readShort";
		const string PublicReadfloat = "public::readFloat";
		const string PublicReaddouble = "public::readDouble";
		const string PublicSignExtend1 = "public::signExtend1";
		const string PublicSignExtend8 = "public::signExtend8";
		const string PublicSignExtend16 = "public::signExtend16";
		const string PublicSelect = "public::select";

		/// <summary>
		/// Every name listed here is also matched in GetOpCodeForMemCommand, but select maps to no
		/// opcode and its call is left as it is.
		/// </summary>
		public override bool CheckWantCall(string call) {
			switch (call) {
				case PublicWriteint:
				case PublicWritefloat:
				case PublicWriteshort:
				case PublicWritebyte:
				case PublicWritedouble:
				case PublicReadint:
				case PublicReadunsignedbyte:
				case PublicReadunsignedshort:
				case PublicReadfloat:
				case PublicReaddouble:
				case PublicSignExtend1:
				case PublicSignExtend8:
				case PublicSignExtend16:
				case PublicSelect:
					return true;
			}
			return false;
		}

		/// <summary>
		/// A null opcode, as for select, leaves the list untouched. The call pattern starts with
		/// one item at index in release builds and two in debug builds, so the zero-add check
		/// starts one slot later in debug. Returns false in every case.
		/// </summary>
		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			var opToUse = GetOpCodeForMemCommand(abc, callCommand);
			if (opToUse != null) {

				if (!isDebug) {
					if (_removeMopsWorkAround) {
						RemoveMopsWorkAroundLocalAdd(instructions, index, callCommandIndex + 1);
					}
					RemoveRedundantZeroPushByte(instructions, index + 1);
					instructions[index] = GlobalNop;
					instructions[callCommandIndex] = opToUse;
				} else {
					if (_removeMopsWorkAround) {
						RemoveMopsWorkAroundLocalAdd(instructions, index, callCommandIndex + 1);
					}
					RemoveRedundantZeroPushByte(instructions, index + 2);
					instructions[index] = GlobalNop;
					instructions[index + 1] = GlobalNop;
					instructions[callCommandIndex] = opToUse;
					// If a Pop directly follows the call, it is blanked as well.
					if (GetCommandAtIndexAsOp(instructions, callCommandIndex + 1, Op.Pop) != null) {
						instructions[callCommandIndex + 1] = GlobalNop;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Scans begin through end inclusive for a getlocal of the zero local immediately followed
		/// by Add, and blanks both, which removes an addition of zero. It does nothing until the
		/// workaround modifier has found its zero register. Each candidate reads the next item, so
		/// the list must reach end + 1.
		/// </summary>
		void RemoveMopsWorkAroundLocalAdd(List<InstructionListItem> instructions, int begin, int end) {
			if (!_workaroundModifier.HasFoundZeroReg) return;
			for (int i = begin; i <= end; i++) {
				Avm2Command c = instructions[i] as Avm2Command;
				if (c == null) continue;
				if (!c.IsGetLocal()) continue;
				if (c.GetLocal() != _workaroundModifier.ZeroLocal) continue;
				Avm2Command next = instructions[i + 1] as Avm2Command;
				if (next == null) continue;
				if (next.OpCodeAsEnum != Op.Add) continue;
				instructions[i] = GlobalNop;
				instructions[i + 1] = GlobalNop;
			}
		}

		/// <summary>
		/// Turns pushbyte 0, getlocal2, add into a plain getlocal2 by blanking the first and third
		/// items. A pushbyte 5 fails the zero test and stays, and any other opcode in the three
		/// slots leaves the list as is.
		/// </summary>
		void RemoveRedundantZeroPushByte(List<InstructionListItem> instructions, int index) {
			var pushByte = GetCommandAtIndexAsOp(instructions, index, Op.PushByte);
			var getlocal2 = GetCommandAtIndexAsOp(instructions, index + 1, Op.GetLocal2);
			var add = GetCommandAtIndexAsOp(instructions, index + 2, Op.Add);
			if (pushByte == null || getlocal2 == null || add == null) return;
			byte b = (byte)pushByte.Parameters[0];
			if (b != 0) return;
			instructions[index] = GlobalNop;
			instructions[index + 2] = GlobalNop;
		}

		/// <summary>
		/// Parameters[0] of the call is a multiname index, resolved here to its qualified name.
		/// Names not matched, select included, yield null.
		/// </summary>
		static Avm2Command GetOpCodeForMemCommand(Abc46 abc, Avm2Command command) {
			string multiname = NameUtil.ResolveMultiname(abc, (U30)command.Parameters[0]);
			Avm2Command opToUse = null;
			switch (multiname) {
				case PublicWritefloat:
					opToUse = Translator.ToCommand((byte)Op.Sf32);
					break;
				case PublicWriteint:
					opToUse = Translator.ToCommand((byte)Op.Si32);
					break;
				case PublicWriteshort:
					opToUse = Translator.ToCommand((byte)Op.Si16);
					break;
				case PublicWritebyte:
					opToUse = Translator.ToCommand((byte)Op.Si8);
					break;
				case PublicWritedouble:
					opToUse = Translator.ToCommand((byte)Op.Sf64);
					break;
				case PublicReadint:
					opToUse = Translator.ToCommand((byte)Op.Li32);
					break;
				case PublicReadunsignedbyte:
					opToUse = Translator.ToCommand((byte)Op.Li8);
					break;
				case PublicReadunsignedshort:
					opToUse = Translator.ToCommand((byte)Op.Li16);
					break;
				case PublicReadfloat:
					opToUse = Translator.ToCommand((byte)Op.Lf32);
					break;
				case PublicReaddouble:
					opToUse = Translator.ToCommand((byte)Op.Lf64);
					break;
				case PublicSignExtend8:
					opToUse = Translator.ToCommand((byte)Op.Sxi8);
					break;
				case PublicSignExtend16:
					opToUse = Translator.ToCommand((byte)Op.Sxi16);
					break;
				case PublicSignExtend1:
					opToUse = Translator.ToCommand((byte)Op.Sxi1);
					break;
				case PublicSelect:
					return null;
			}
			return opToUse;
		}
	}
}
