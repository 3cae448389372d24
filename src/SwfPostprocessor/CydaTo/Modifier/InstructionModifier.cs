/*
 * Base for single-instruction rewrite rules and the helpers they share: bounded opcode look-ahead,
 * lookup of multiname, string and namespace entries in the ABC constant pool, and forward scans
 * for calls and string pushes. Rewrites replace list entries in place, often with the shared
 * GlobalNop, so the list length and the indexes held by callers do not shift.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Constants;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier
{
	public partial class InstructionModifier
	{
		public DisassembledMethodBody Dmb;

		/// <summary>
		/// One no-op instance is shared by every modifier, so every slot overwritten with it refers
		/// to this same object.
		/// </summary>
		public static NoPInstruction GlobalNop = new NoPInstruction();

		protected Avm2Command GetCommandAtIndexAsOp(List<InstructionListItem> instructions, int index, Op op)
		{
			return IsCommandAtIndexOp(instructions, index, op)
				? instructions[index] as Avm2Command
				: null;
		}

		/// <summary>
		/// Returns false for an index past the end, so look-ahead beyond the last instruction
		/// yields false instead of throwing. With Count 5 and index 5, the test 4 &lt; 5 holds and
		/// false is returned.
		/// </summary>
		protected bool IsCommandAtIndexOp(List<InstructionListItem> instructions, int index, Op op)
		{
			if (instructions.Count - 1 < index)
			{
				return false;
			}
			var nextCommand = instructions[index] as Avm2Command;
			return nextCommand != null && nextCommand.OpCodeAsEnum == op;
		}

		protected string ResolvePropertyStrictName(Avm2Command command, Abc46 abc)
		{
			return ResolveMultiname(abc, command);
		}

		protected string ResolveMultinameGetLex(Avm2Command command, Abc46 abc)
		{
			return ResolveMultiname(abc, command);
		}

		static string ResolveMultiname(Abc46 abc, Avm2Command command)
		{
			// Parameters[0] of a name-taking command holds the U30 index into the multiname table.
			int indexOfConst = (int)((U30) command.Parameters[0]).Value;
			var multinameInfo = abc.ConstantPool.MultinameTable[indexOfConst];
			return NameUtil.ResolveMultiname(abc, multinameInfo);
		}

		protected object GetPushStringString(Abc46 abc, U30 stringIndex)
		{
			// The U30 index taken from a PushString is an index into the constant pool string
			// table.
			return abc.ConstantPool.StringTable[(int)stringIndex.Value];
		}

		protected MultinameInfo GetMultiNameInfoFor(Abc46 abc, Avm2Command command)
		{
			return abc.ConstantPool.MultinameTable[(int)((U30)command.Parameters[0]).Value];
		}

		protected string ResolveMultiNameName(Abc46 abc, MultinameInfo mni)
		{
			// Data[1] of the multiname is read as the string-table index of its name.
			return abc.ConstantPool.StringTable[(int)mni.Data[1].Value].ToString();
		}

		protected string ResolveNameSpaceName(Abc46 abc, MultinameInfo mni)
		{
			var mniKind = mni.Kind;
			// Only the QName kinds hold a namespace index in Data[0]; every other kind, as the
			// late-bound ones whose Data[0] is a namespace set, yields an empty string.
			if (mniKind != (byte)MultinameInfo.Kinds.QName && mniKind != (byte)MultinameInfo.Kinds.QNameA)
			{
				return string.Empty;
			}

			var ns = abc.ConstantPool.NamespaceTable[(int)mni.Data[0].Value];
			return abc.ConstantPool.StringTable[(int)ns.Name.Value].ToString();
		}

		/// <summary>
		/// Returns -1 when no call follows startIndex.
		/// </summary>
		protected static int FindNextCallPropOrCallPropVoid(List<InstructionListItem> instructions, int startIndex)
		{
			// Scans from startIndex inclusive and skips entries that are not Avm2Command.
			var length = instructions.Count;
			for (var i = startIndex; i < length; i++)
			{
				var nextCommand = instructions[i] as Avm2Command;
				if (nextCommand == null)
				{
					continue;
				}
				if (nextCommand.OpCodeAsEnum == Op.CallPropertyVoid || nextCommand.OpCodeAsEnum == Op.CallProperty)
				{
					return i;
				}
			}
			return -1;
		}

		protected static int FindNextPushString(List<InstructionListItem> instructions, int startIndex, int endIndex)
		{
			// endIndex is exclusive; returns -1 when no PushString lies in [startIndex, endIndex).
			for (var i = startIndex; i < endIndex; i++)
			{
				var nextCommand = instructions[i] as Avm2Command;
				if (nextCommand == null)
				{
					continue;
				}
				if (nextCommand.OpCodeAsEnum == Op.PushString)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
