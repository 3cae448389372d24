/*
 * Assembles the UPP rewrite pipeline by registering four passes in this order: the Mops workaround
 * pass, the register pass, the main UPP pass and a post pass of general peephole modifiers. The
 * main pass is handed the workaround pass's modifier. TransformAddToAddI is handed the register
 * pass's LocalRegisterTypes so its int checks can consult local register types.
 */
using System;
using SwfPostprocessor.CydaTo.Modifier.GeneralModifiers;
using SwfPostprocessor.CydaTo.Modifier.UppModifiers;

namespace SwfPostprocessor.CydaTo.Modifier.Upp
{
	public class UppDissassemblyModifier : DisassemblyModifier
	{
		UppRegInstructionModifierPass _regPass;
		private UppMainCombinedInstructionModifierPass _mainPass;
		private CombinedInstructionModifierPass _postPass;
		
		private bool _removeMopsWorkaround;
		private UppRemoveMopsWorkaroundPass _mopsWorkAroundPass;

		public UppDissassemblyModifier(bool removeMopsWorkaround)
		{
			// Stored before SetupPasses runs, because the main pass is constructed with this flag
			// there.
			_removeMopsWorkaround = removeMopsWorkaround;
			SetupPasses();
		}

		private void SetupPasses()
		{
			_regPass = new UppRegInstructionModifierPass(this); 
			_mopsWorkAroundPass = new UppRemoveMopsWorkaroundPass(this);
			_mainPass = new UppMainCombinedInstructionModifierPass(this, _removeMopsWorkaround, _mopsWorkAroundPass.WorkaroundModifier);

			TransformAddToAddI transformAddToAddI = new TransformAddToAddI();
			transformAddToAddI.SetRegInfo(_regPass.RegModifier.LocalRegisterTypes);
			
			InstructionModifier[] postModifiers = new InstructionModifier[]
			{
				new TransformToUInt(),
				new TransformFindGetPropToGetLex(), 
				new EraseConversionAfterMops(),
				new ErasePushDoubleAfterConvertDouble(),
				new TransformCallPropPopToCallPropVoid(), 
				transformAddToAddI
			};
			_postPass = new CombinedInstructionModifierPass(this, postModifiers);

			AddPass(_mopsWorkAroundPass);
			AddPass(_regPass);
			AddPass(_mainPass);
			AddPass(_postPass);
		}

		public override void OnPassDone(InstructionModifierPass pass, bool hasModified)
		{
			if (!hasModified)
			{
				return;
			}
			if (pass == _regPass)
			{
			}
		}

		public override void PrintStats()
		{
			Console.WriteLine("Stats : ");
		}
	}
}
