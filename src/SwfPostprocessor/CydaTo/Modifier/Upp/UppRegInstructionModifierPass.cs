using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Modifier.UppModifiers;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;
using NameUtil = SwfLibrary.Abc.Utils.NameUtil;

namespace SwfPostprocessor.CydaTo.Modifier.Upp
{
	/// <summary>
	/// Records register usage from register marker calls before the main pass, so later rules can
	/// read register types.
	/// </summary>
	class UppRegInstructionModifierPass : InstructionModifierPass
	{
		private bool _isDebug;

		public UppRegsModifier RegModifier;

		public UppRegInstructionModifierPass(DisassemblyModifier dm) : base(dm)
		{
			Init();
		}

		private void Init()
		{
			RegModifier = new UppRegsModifier();
		}

		public override void SetDmb(DisassembledMethodBody dmb)
		{
			// Register info is per method and is cleared for each new body.
			RegModifier.Reset();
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

				_isDebug = UppModifierPassUtil.CommandIsDebug(instruction, instructions, i);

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
					var callString = NameUtil.ResolveMultiname(abc, (U30) ((Avm2Command) instructions[callCommandIndex]).Parameters[0]);
					offset = callCommandIndex + 1;

					// Register markers take no arguments, so the first call is the marker's own; one the
					// register modifier does not want belongs to another marker and ends the scan.
					if (!RegModifier.CheckWantCall(callString))
					{
						break;
					}

					// check if calls contains correct call and try to modify
					haveFoundHit = true;
					hasAnyModified = true;
					RegModifier.Modify(instruction, instructions[callCommandIndex] as Avm2Command, i, callCommandIndex, _isDebug, abc, instructions, labels);
				}
				// Lets the register modifier stop scanning the rest of the method once it needs
				// nothing more.
				if (RegModifier.CanEarlyOut())
				{
					break;
				}
			}

			return hasAnyModified;
		}
	}
}
