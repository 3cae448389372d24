/*
 * Removes the begin/end register marker calls for int, float and double registers from a method's
 * instruction list, and tracks which of the three kinds have been seen. CheckWantCall records the
 * kind of begin call as a side effect, and Modify reads that value, so the two must run as a pair
 * for the same call. Modify blanks the begin call, finds the next call after it, checks that it is
 * the matching end call, and blanks that too. Reset clears the per-method state, and CanEarlyOut
 * reports when all three kinds are done.
 */
using System;
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	public class UppRegsModifier : UppInstructionModifier {
		public enum RegType {
			IntReg,
			FloatReg,
			DoubleReg,
			UnusedReg
		}

		const string IntCallName = "public::beginIRegs";
		const string IntEndCallName = "public::endIRegs";
		const string FloatCallName = "public::beginFPRegs";
		const string FloatEndCallName = "public::endFPRegs";
		const string DoubleCallName = "public::beginDRegs";
		const string DoubleEndCallName = "public::endDRegs";

		RegType _type;
		/// <summary>
		/// One entry per local register. Until Reset runs, every entry holds the enum's default,
		/// IntReg; Reset sets all 255 to UnusedReg.
		/// </summary>
		public RegType[] LocalRegisterTypes = new RegType[255];
		public int NumDRegs;
		public int NumFpRegs;
		public int NumIRegs;
		bool _hasProcessedDoubles;
		bool _hasProcessedInts;
		bool _hasProcessedFloats;

		/// <summary>
		/// End names are not claimed here; they are found and removed while the matching begin call
		/// is handled.
		/// </summary>
		public override bool CheckWantCall(string call) {
			switch (call) {
				case IntCallName:
					_type = RegType.IntReg;
					return true;
				case FloatCallName:
					_type = RegType.FloatReg;
					return true;
				case DoubleCallName:
					_type = RegType.DoubleReg;
					return true;
			}

			return false;
		}

		/// <summary>
		/// The begin sequence spans four items in debug builds and two otherwise, and the end-call
		/// search starts right after it. Throws if the next call is not the matching end call.
		/// </summary>
		public override bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels) {
			int endIndex;
			if (isDebug) {
				endIndex = index + 4;
				instructions[index] = GlobalNop;
				instructions[index + 1] = GlobalNop;
				instructions[index + 2] = GlobalNop;
				instructions[index + 3] = GlobalNop;
			} else {
				endIndex = index + 2;
				instructions[index] = GlobalNop;
				instructions[index + 1] = GlobalNop;
			}

			FindAndRemoveEndCall(endIndex, instructions, abc, isDebug);

			switch (_type) {
				case RegType.IntReg:
					_hasProcessedInts = true;
					break;
				case RegType.FloatReg:
					_hasProcessedFloats = true;
					break;
				case RegType.DoubleReg:
					_hasProcessedDoubles = true;
					break;
			}

			return true;
		}

		/// <summary>
		/// Example: a non-debug end call at 20 blanks 19 and 20 and returns 18, while in debug it
		/// blanks 18 through 21 and returns 17. Only the int case puts the found name into the
		/// exception message.
		/// </summary>
		int FindAndRemoveEndCall(int index, List<InstructionListItem> instructions, Abc46 abc, bool isDebug) {
			int searchIndex = FindNextCallPropOrCallPropVoid(instructions, index);
			string multiname = NameUtil.ResolveMultiname(abc, (U30)((Avm2Command)instructions[searchIndex]).Parameters[0]);
			if (_type == RegType.IntReg && multiname != IntEndCallName) {
				throw new Exception("incorrect reg end type : " + multiname);
			}
			if (_type == RegType.FloatReg && multiname != FloatEndCallName) {
				throw new Exception("incorrect reg end type");
			}
			if (_type == RegType.DoubleReg && multiname != DoubleEndCallName) {
				throw new Exception("incorrect reg end type");
			}
			if (isDebug) {
				searchIndex -= 2;
				instructions[searchIndex] = GlobalNop;
				instructions[searchIndex + 1] = GlobalNop;
				instructions[searchIndex + 2] = GlobalNop;
				instructions[searchIndex + 3] = GlobalNop;
			} else {
				searchIndex -= 1;
				instructions[searchIndex] = GlobalNop;
				instructions[searchIndex + 1] = GlobalNop;
			}

			return searchIndex - 1;
		}

		/// <summary>
		/// Walks triples from index up to endIndex, counting each one and blanking all three items.
		/// For example, index 10 and endIndex 16 give triples at 10 and 13 and return 2.
		/// </summary>
		int ProcessDoubleRegs(int index, int endIndex, List<InstructionListItem> instructions) {
			int numDoubles = 0;
			for (int i = index; i < endIndex; i += 3) {
				RegisterLocalAsType(i, instructions, RegType.DoubleReg);
				numDoubles++;
				instructions[i] = GlobalNop;
				instructions[i + 1] = GlobalNop;
				instructions[i + 2] = GlobalNop;
			}

			return numDoubles;
		}

		void RegisterLocalAsType(int i, IList<InstructionListItem> instructions, RegType registerType) {
			var getLocal = instructions[i + 2] as Avm2Command;
			if (getLocal == null) {
				return;
			}
		}

		int ProcessFloatRegs(int index, int endIndex, List<InstructionListItem> instructions) {
			int numFloats = 0;
			for (int i = index; i < endIndex; i += 3) {
				RegisterLocalAsType(i, instructions, RegType.FloatReg);
				numFloats++;
				instructions[i] = GlobalNop;
				instructions[i + 1] = GlobalNop;
				instructions[i + 2] = GlobalNop;
			}

			return numFloats;
		}

		/// <summary>
		/// Locals 1 and 2 are always marked int and added to the count, and only triples that start
		/// with PushByte are blanked. For example, two triples return 4.
		/// </summary>
		int ProcessIntRegs(int index, int endIndex, List<InstructionListItem> instructions) {
			int numInts = 0;
			LocalRegisterTypes[1] = RegType.IntReg;
			LocalRegisterTypes[2] = RegType.IntReg;
			for (int i = index; i < endIndex; i += 3) {
				RegisterLocalAsType(i, instructions, RegType.IntReg);
				numInts++;
				var pushByte = instructions[i] as Avm2Command;
				if (pushByte == null) {
					continue;
				}

				if (pushByte.OpCodeAsEnum != Op.PushByte) {
					continue;
				}
				instructions[i] = GlobalNop;
				instructions[i + 1] = GlobalNop;
				instructions[i + 2] = GlobalNop;
			}
			return numInts + 2;
		}

		/// <summary>
		/// Must run before each method: clears types, counts and processed flags.
		/// </summary>
		public void Reset() {
			for (int i = 0; i < 255; i++) {
				LocalRegisterTypes[i] = RegType.UnusedReg;
			}
			NumFpRegs = 0;
			NumIRegs = 0;
			NumDRegs = 0;
			_hasProcessedFloats = false;
			_hasProcessedInts = false;
			_hasProcessedDoubles = false;
		}

		/// <summary>
		/// True once begin calls of all three kinds have been handled since the last Reset.
		/// </summary>
		public bool CanEarlyOut() {
			return _hasProcessedFloats && _hasProcessedInts && _hasProcessedDoubles;
		}
	}
}
