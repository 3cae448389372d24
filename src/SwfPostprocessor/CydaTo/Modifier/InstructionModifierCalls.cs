using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Modifier
{
	public partial class InstructionModifier
	{
		/// <summary>
		/// Called for each command of a combined pass; returns true when it changed the list.
		/// </summary>
		public virtual bool CheckAndModify(Abc46 abc, Avm2Command command, List<InstructionListItem> instructions, int index, Dictionary<string, Label> labels)
		{
			return false;
		}

		/// <summary>
		/// Says whether this modifier rewrites a marker call of the given resolved name.
		/// </summary>
		public virtual bool CheckWantCall(string call)
		{
			return false;
		}

		/// <summary>
		/// Rewrites the marker that starts at index and whose call stands at callCommandIndex.
		/// </summary>
		public virtual bool Modify(Avm2Command command, Avm2Command callCommand, int index, int callCommandIndex, bool isDebug, Abc46 abc, List<InstructionListItem> instructions, Dictionary<string, Label> labels)
		{
			return false;
		}
	}
}
