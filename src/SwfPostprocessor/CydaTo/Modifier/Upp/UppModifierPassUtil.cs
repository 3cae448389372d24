/*
 * Recognises UPP markers in an instruction list. A start is a GetLex or FindPropertyStrict whose
 * resolved multiname equals GlobalNs. A FindPropertyStrict start directly followed by GetProperty
 * counts as the debug form.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.Upp
{
	public class UppModifierPassUtil
	{
		public const string GlobalNs = "public::upp::UPPReplace";

		public static bool CommandIsUppStart(Avm2Command command, Abc46 abc)
		{
			if (command.OpCodeAsEnum == Op.GetLex || command.OpCodeAsEnum == Op.FindPropertyStrict)
			{
				var ns = NameUtil.ResolveMultiname(abc, abc.ConstantPool.MultinameTable[(int)((U30)command.Parameters[0]).Value]);
				return ns.Equals(GlobalNs);
			}
			return false;
		}

		public static bool CommandIsDebug(Avm2Command command, List<InstructionListItem> instructions, int index)
		{
			// A GetLex start is never reported as debug; only the two-instruction find-and-get
			// form is.
			if (command.OpCodeAsEnum == Op.FindPropertyStrict)
			{
				var next = instructions[index + 1] as Avm2Command;
				return next != null && next.OpCodeAsEnum == Op.GetProperty;
			}
			return false;
		}

		/// <summary>
		/// Scans from startIndex inclusive, ignoring non-command entries. Returns the index of the
		/// first CallProperty or CallPropertyVoid, or -1 when none remains.
		/// </summary>
		public static int FindNextCallPropOrCallPropVoid(List<InstructionListItem> instructions, int startIndex)
		{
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
	}
}
