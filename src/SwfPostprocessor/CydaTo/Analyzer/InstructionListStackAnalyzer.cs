/*
 * Computes the maximum operand-stack depth of a method's instruction list by walking it as a queue
 * of branches, each starting at an instruction index with a known depth. CalcMaxStack indexes
 * labels by position and seeds one branch at index 0 with depth 0. LoopStackBranches then visits
 * queued branches in order, and each visit appends new branches for jump targets, switch cases and
 * exception handlers. Jump and switch targets are queued at most once per index through
 * BranchStarts, so a target keeps the depth of the first path that reached it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Analyzer
{
	public class InstructionListStackAnalyzer
	{
		/// <summary>
		/// Work queue: the head is visited and then removed while visits append to the tail, so the
		/// loop ends only when a round adds nothing new.
		/// </summary>
		public List<InstructionListStackBranch> Branches;
		/// <summary>
		/// Instruction indexes already queued as jump or switch targets; only the presence of a key
		/// matters, the value is never read.
		/// </summary>
		public Dictionary<int, bool> BranchStarts;
		/// <summary>
		/// Maps a label identifier to its index in the instruction list; it is set by CalcMaxStack
		/// and CreateBranch depends on it.
		/// </summary>
		public Dictionary<string, int> IndexedLabelIdentifiers;

		public InstructionListStackAnalyzer()
		{
			BranchStarts = new Dictionary<int, bool>();
			Branches = new List<InstructionListStackBranch>();
		}

		/// <summary>
		/// Clears the queue and the seen targets on every call, so one instance can analyze several
		/// bodies in turn.
		/// </summary>
		public int CalcMaxStack(List<InstructionListItem> instructions, Abc46 abc)
		{
			//First: Analyze indexed Labels

			IndexedLabelIdentifiers = GetNamedLabelsFromInstructionList(instructions);
			var stackBranch = new InstructionListStackBranch {StartIndex = 0, StartStack = 0};
			BranchStarts.Clear();
			Branches.Clear();
			Branches.Add(stackBranch);

			return LoopStackBranches(instructions);
		}

		/// <summary>
		/// Exception-start branches are scanned only to find and queue their handler; the returned
		/// maximum comes from regular branches, including those handler branches.
		/// </summary>
		private int LoopStackBranches(IList instructions)
		{
			var maxDepth = 0;

			while (Branches.Count > 0)
			{

				var item = Branches[0] as InstructionListStackBranchExceptionStart;
				if (item != null)
				{
					VisitExceptionBranch(item, instructions);
				}
				else
				{
					var depth = VisitRegularBranch(Branches[0], instructions);
					if (depth > maxDepth)
						maxDepth = depth;
				}

				// RemoveAt(0) runs after the visit, so Branches[0] is still the branch being
				// visited while new branches are appended.
				Branches.RemoveAt(0);
			}

			return maxDepth;
		}

		/// <summary>
		/// Adds stack deltas from the try-start marker up to the To marker with the same Id, and
		/// keeps scanning to find the matching Target marker. When both are found, the handler is
		/// queued at the Target index with depth 1, for the caught exception; if either is missing,
		/// nothing is queued.
		/// </summary>
		private void VisitExceptionBranch(InstructionListStackBranchExceptionStart branch, IList instructions)
		{
			var loop = true;
			var endFound = false;
			var targetFound = false;
			var stack = branch.StartStack;
			var maxDepth = 0;
			int targetIndex = 0;
			var branchMarker = branch.Marker;

			//Go through instructions until end or target is reached.
			for (var i = branch.StartIndex; i < instructions.Count && loop != false; i++)
			{
				var instruction = instructions[i];

				//Look for end of catch beginning
				if (instruction is AsExceptionMarkerItem)
				{
					var markerItem = instruction as AsExceptionMarkerItem;
					// Only markers with this branch's Id count, so markers of other try blocks do
					// not end the scan.
					foreach (var marker in markerItem.Markers.Where(
						marker => marker.Id == branchMarker.Id))
					{
						switch (marker.Type)
						{
							case AsExceptionInfoMarkerType.To:
								endFound = true;
								break;
							case AsExceptionInfoMarkerType.Target:
								targetFound = true;
								targetIndex = i;
								break;
						}

						loop = !targetFound || !endFound;
					}
				}
				else if (instruction is Avm2Command && endFound == false)
				{
					// Deltas after the To marker are skipped because that code lies outside this
					// try block.
					var avm2Instruction = instruction as Avm2Command;
					var delta = avm2Instruction.GetStackDelta();
					stack += delta;
				}

				if (stack > maxDepth)
				{
					maxDepth = stack;
				}
			}

			if (!targetFound || !endFound) return;

			//Register a new branch for target
			Branches.Add(new InstructionListStackBranch
			{
				StartIndex = targetIndex,
				StartStack = 1
			});
		}


		/// <summary>
		/// Walks forward from the branch start, adding each command's delta, until a command ends
		/// the block, a lookupswitch is reached or the list ends, and returns the peak including
		/// StartStack. Example: start 0, pushbyte (+1) gives 1, iftrue (-1) gives 0, so the target
		/// is queued with 0 and the walk continues; the peak is 1.
		/// </summary>
		private int VisitRegularBranch(InstructionListStackBranch stackBranch, IList instructions)
		{
			var maxDepth = 0;
			var currentStackSize = stackBranch.StartStack;
			var loop = true;

			for (var i = stackBranch.StartIndex; i < instructions.Count && loop != false; i++)
			{
				var instruction = instructions[i];
				

				if (instruction is Avm2Command)
				{
					var avm2Instruction = instruction as Avm2Command;
					currentStackSize += avm2Instruction.GetStackDelta();

					// The branch check uses the depth after this instruction's own delta, so a jump
					// target inherits the depth left once a conditional jump pops its operands.
					loop = CheckForBranch(avm2Instruction, currentStackSize, i);
				}
				else if (instruction is LookupSwitchMarkerItem)
				{
					// The marker is not an Avm2Command, so the pop of the switch index is applied
					// here by hand, before every case and the default are queued.
					currentStackSize--;
					HandleLookupSwitch(i, instruction as LookupSwitchMarkerItem, currentStackSize);

					// A lookupswitch has no fall-through, so the walk stops here.
					loop = false;
				}
				else if (instruction is AsExceptionMarkerItem)
				{
					HandleExceptionMarker(i, instruction, currentStackSize);
				}

				if (currentStackSize > maxDepth)
				{
					maxDepth = currentStackSize;
				}
			}
			return maxDepth;
		}

		/// <summary>
		/// Queues one exception-start branch for each From marker, all at this index with the
		/// current depth; these are not recorded in BranchStarts.
		/// </summary>
		private void HandleExceptionMarker(int index, object instruction, int stack)
		{
			var markersItem = instruction as AsExceptionMarkerItem;
			if (markersItem != null)
			{
				var exceptionBranches =
					 from marker in markersItem.Markers
					 where marker.Type == AsExceptionInfoMarkerType.From
					 select new InstructionListStackBranchExceptionStart
					 {
						 Marker = marker,
						 StartIndex = index,
						 StartStack = stack
					 };

				foreach (InstructionListStackBranchExceptionStart exceptionStart in exceptionBranches)
					Branches.Add(exceptionStart);
			}
		}

		private void HandleLookupSwitch(int index, LookupSwitchMarkerItem ls, int stack)
		{
			//Check for default case
			foreach (string jumpName in ls.Labels)
			{
				HandleLookupSwitchJump(jumpName, index, stack);
			}
			HandleLookupSwitchJump(ls.DefaultLabelId, index, stack);
		}

		/// <summary>
		/// Returns whether the walk goes on after command: false for jump, returns and throw, true
		/// otherwise. A jump or conditional jump first queues its target with the given depth.
		/// </summary>
		private bool CheckForBranch(Avm2Command command, int stack, int index)
		{
			switch (command.OpCodeAsEnum)
			{
				case Op.Jump:
					HandleUnconditionalJump(command, index, stack);
					return false; //no more instruction to process in this block.
				case Op.IfFalse:
				case Op.IfEqual:
				case Op.IfGreaterThan:
				case Op.IfGreaterEqual:
				case Op.IfLessEqual:
				case Op.IfLowerThan:
				case Op.IfNotEqual:
				case Op.IfNotGreaterEqual:
				case Op.IfNotGreaterThan:
				case Op.IfNotLowerEqual:
				case Op.IfNotLowerThan:
				case Op.IfTrue:
				case Op.IfStrictEqual:
				case Op.IfStrictNotEqual:
					HandleConditionalJump(command, index, stack);
					return true; //conditional so this is also a fall trough
				case Op.LookupSwitch:
					return true; //should not be called.
				case Op.ReturnValue:
				case Op.ReturnVoid:
				case Op.Throw:
					return false;
				default:
					return true;
			}
		}

		private void HandleLookupSwitchJump(string labelId, int index, int stack)
		{
			CreateBranch(labelId, stack);
		}

		private void HandleConditionalJump(Avm2Command command, int index, int stack)
		{
			CreateBranch((string)command.Parameters[0], stack);
		}

		private void HandleUnconditionalJump(Avm2Command avm2Command, int index, int stack)
		{
			CreateBranch((string)avm2Command.Parameters[0], stack);
		}

		/// <summary>
		/// A label missing from IndexedLabelIdentifiers queues nothing. A target reached later with
		/// a different depth is not visited again. The entry branch at index 0 is not recorded, so
		/// a label there can still be queued once.
		/// </summary>
		private void CreateBranch(string jumpName, int stack)
		{
			int jumpIndex;
			if (!IndexedLabelIdentifiers.TryGetValue(jumpName, out jumpIndex)) return;

			//No need to branch twice!
			if (BranchStarts.ContainsKey(jumpIndex)) return;

			//Register jump
			BranchStarts.Add(jumpIndex, true);
			//Register a new branch so it gets visited later on in the branch loop.
			Branches.Add(new InstructionListStackBranch
			{
				StartIndex = jumpIndex,
				StartStack = stack
			});
		}

		/// <summary>
		/// Example: [Label L1, command, Label L2] gives {L1: 0, L2: 2}. A repeated identifier makes
		/// Dictionary.Add throw ArgumentException.
		/// </summary>
		public Dictionary<string, int> GetNamedLabelsFromInstructionList(List<InstructionListItem> instructions)
		{
			var items = new Dictionary<string, int>();
			for (var i = 0; i < instructions.Count; i++)
			{
				if (!(instructions[i] is Label)) continue;

				var label = instructions[i] as Label;
				items.Add(label.Identifier, i);
			}

			return items;
		}
	}

	/// <summary>
	/// One queued walk: the instruction index it starts at and the stack depth on entry.
	/// </summary>
	public class InstructionListStackBranch
	{
		public int StartIndex;
		public int StartStack;
	}

	/// <summary>
	/// Branch queued at a try block's From marker; the Id of Marker is used to find the matching To
	/// and Target markers.
	/// </summary>
	public class InstructionListStackBranchExceptionStart : InstructionListStackBranch
	{
		public AsExceptionMarker Marker;
	}
}
