using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// Replaces the UJump marker with a jump to the named label.
	/// </summary>
	public class UppJumpModifier : UppBranchModifier {
		public UppJumpModifier() : base("public::UJump", Op.Jump) {
		}
	}
}
