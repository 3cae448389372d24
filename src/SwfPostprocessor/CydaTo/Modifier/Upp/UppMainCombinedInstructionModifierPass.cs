/*
 * Runs the main UPP modifiers over a method's instructions. For each UPP start instruction it
 * records whether the start is in debug form. It then walks forward through later CallProperty or
 * CallPropertyVoid commands, resolving each call's name, until a modifier's CheckWantCall accepts
 * one. That modifier alone receives the start and call indexes and rewrites the list; the pass
 * reports whether any modifier was invoked.
 */
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Modifier.GeneralModifiers;
using SwfPostprocessor.CydaTo.Modifier.UppModifiers;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;
using NameUtil = SwfLibrary.Abc.Utils.NameUtil;

namespace SwfPostprocessor.CydaTo.Modifier.Upp
{
	public class UppMainCombinedInstructionModifierPass : CombinedInstructionModifierPass
	{
		/// <summary>
		/// Debug flag of the start instruction currently being handled; it is overwritten at each
		/// start.
		/// </summary>
		public bool IsDebug;

		public UppMainCombinedInstructionModifierPass(DisassemblyModifier dm, bool removeMopsWorkaround, UppRemoveMopsWorkaroundModifier workaroundModifier) : base(dm)
		{
			InstructionModifier[] mainModifiers = new InstructionModifier[]
			{
				new UppMemoryModifier(removeMopsWorkaround, workaroundModifier), 
				new UppLabelModifier(), 
				new UppJumpModifier(),
				new UppIfTrueModifier(),  
				new UppReturnVoidModifier(), 
				new UppConvUModifier(),
				new UppDebugTokenModifier()
			};

			SetModifiers(mainModifiers);
		}

		public override bool DoPass(List<InstructionListItem> instructions, Dictionary<string, Label> labels, Abc46 abc)
		{
			var hasAnyModified = false;
			for (var i = 0; i < instructions.Count; i++)
			{
				var instruction = InstructionListUtil.GetInstructionAtIndexAsCommand(instructions, i);
				if (instruction == null || !UppModifierPassUtil.CommandIsUppStart(instruction, abc))
				{
					continue;
				}

				IsDebug = UppModifierPassUtil.CommandIsDebug(instruction, instructions, i);

				bool haveFoundHit = false;

				// loop over the rest of the instructions
				var offset = i;
				while (!haveFoundHit)
				{
					var callCommandIndex = UppModifierPassUtil.FindNextCallPropOrCallPropVoid(instructions, offset);

					// if callcommand can not be found, nothing to do here
					if (callCommandIndex == -1)
					{
						break;
					}

					// resolve call
					var callString = NameUtil.ResolveMultiname(abc, (U30)((Avm2Command)instructions[callCommandIndex]).Parameters[0]);
					// Advancing past the call lets a call no modifier wants be skipped, so the
					// scan moves on to the next call; with no later call the loop ends.
					offset = callCommandIndex + 1;

					// check if calls contains correct call and try to modify
					foreach (var instructionModifier in Modifiers.Where(instructionModifier => instructionModifier.CheckWantCall(callString)))
					{
						haveFoundHit = true;
						hasAnyModified = true;
						instructionModifier.Modify(instruction, instructions[callCommandIndex] as Avm2Command, i, callCommandIndex, IsDebug, abc, instructions, labels);
						break;
					}
				}
			}

			return hasAnyModified;
		}
	}
}
