using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Modifier.UppModifiers {
	/// <summary>
	/// Replaces the UIfTrue marker with an iftrue to the named label; the condition's own
	/// instructions stay and leave its value for the iftrue.
	/// </summary>
	public class UppIfTrueModifier : UppBranchModifier {
		public UppIfTrueModifier() : base("public::UIfTrue", Op.IfTrue) {
		}
	}
}
