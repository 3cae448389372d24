/*
 * Turns a disassembled method body into AVM2 bytecode in two passes over a MemoryStream. The first
 * pass writes each item in order and records byte addresses for labels, lookupswitch instructions
 * and exception markers. When a branch's target label already has an address, its offset is
 * written directly; otherwise a zero placeholder is written. The second pass seeks back to patch
 * each placeholder and each lookupswitch offset table, once every label is placed. HasWarnings
 * reports branches to unknown or unplaced labels after a Compile call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Assembler
{
	public class ByteCodeAssembler
	{
		/// <summary>
		/// Lookupswitch items written in the first pass; their offset tables are rewritten once all
		/// labels have addresses.
		/// </summary>
		private readonly List<LookupSwitchMarkerItem> _lookupSwitchList;
		/// <summary>
		/// Forward branch operands that still hold a zero offset.
		/// </summary>
		private readonly List<ReplaceInformation> _replaceList;

		public bool HasWarnings;

		public ByteCodeAssembler()
		{
			_lookupSwitchList = new List<LookupSwitchMarkerItem>();
			_replaceList = new List<ReplaceInformation>();
		}

		/// <summary>
		/// Resets both lists and HasWarnings first, so one instance can compile several bodies in
		/// turn. Patching must follow writing, because forward labels get their addresses only
		/// while writing.
		/// </summary>
		public byte[] Compile(Disassembler.DisassembledMethodBody dmb)
		{
			var buffer = new MemoryStream();
			var writer = new BinaryWriter(buffer);
			_lookupSwitchList.Clear();
			_replaceList.Clear();
			
			HasWarnings = false;
			WriteInstructionList(buffer, dmb.InstructionListItems, writer, dmb.Labels);
			SolveConditionalAddresses(buffer, writer, dmb.Labels);

			// The writer is left at the last patched position, so the stream is rewound and read
			// in full.
			buffer.Seek(0, SeekOrigin.Begin);
			var reader = new BinaryReader(buffer);
			var returnBytes = reader.ReadBytes((int)buffer.Length);
			reader.Close();
			buffer.Dispose();

			return returnBytes;
		}

		private void SolveConditionalAddresses(Stream buffer, BinaryWriter output, IDictionary<string, Label> labels)
		{
			var listCount = _replaceList.Count;
			for (var i = 0; i < listCount; i++)
			{
				var br = _replaceList[i];
				var label = br.Label;
				// Unresolved placeholders keep the zero offset written earlier and are reported as
				// warnings.
				if (!label.Referenced || !label.HasAddress)
				{
					HasWarnings = true;
					Console.WriteLine("Warning: Label {0} has never been defined or used ...",
									  label.Identifier);
				}
				else
				{
					// br.Address is the operand's position, and offsets count from the end of the
					// 3-byte operand. Example: operand at 10, label at 40 gives 40 - 13 = 27.
					var distance = (int)(label.Address - (br.Address + 3));
					buffer.Seek(br.Address, SeekOrigin.Begin);
					Primitives.WriteS24(output, distance);
				}
			}

			listCount = _lookupSwitchList.Count;
			for (var i = 0; i < listCount; i++)
			{
				var lsmi = _lookupSwitchList[i];
				// The indexer throws KeyNotFoundException when a switch names a label that is not
				// in labels.
				var deflabel = labels[lsmi.DefaultLabelId];

				//distance to case default;
				buffer.Seek(lsmi.Address + 1, SeekOrigin.Begin);
				var defaultLength = (int)(deflabel.Address - lsmi.Address);
				Primitives.WriteS24(output, defaultLength);
				Primitives.WriteU30(output, lsmi.Count);

				//distance to the cases
				foreach (var jmp in lsmi.Labels)
				{
					deflabel = labels[jmp];
					defaultLength = (int)(deflabel.Address - lsmi.Address);
					Primitives.WriteS24(output, defaultLength);
				}
			}
		}

		private void WriteInstructionList(
			Stream buffer,
			IEnumerable<InstructionListItem> instructions,
			BinaryWriter output,
			Dictionary<string, Label> labels)
		{
			foreach (var instruction in instructions)
			{
				if (instruction is Label)
				{
					WriteLabel(buffer, output, instruction as Label);
				}
				else if (instruction is LookupSwitchMarkerItem)
				{
					WriteLookupSwitch(buffer, output, instruction as LookupSwitchMarkerItem);
				}
				else if (instruction is Avm2Command)
				{
					WriteCommand(buffer, output, instruction as Avm2Command, labels);
				}
				else if (instruction is AsExceptionMarkerItem)
				{
					WriteAsException(buffer, instruction as AsExceptionMarkerItem);
				}
			}
		}

		private void WriteLookupSwitch(Stream buffer, BinaryWriter output, LookupSwitchMarkerItem lookupSwitchMarkerItem)
		{
			// The opcode's position, which is the base for every offset patched later.
			lookupSwitchMarkerItem.Address = (uint)buffer.Position;
			output.Write(lookupSwitchMarkerItem.Command.OpCode);
			lookupSwitchMarkerItem.Command.WriteParameters(output);

			_lookupSwitchList.Add(lookupSwitchMarkerItem);
		}

		/// <summary>
		/// Records the label's byte position. An Op.Label byte is emitted for assembler labels and
		/// for labels not referenced at this point; a referenced non-assembler label emits nothing.
		/// </summary>
		private static void WriteLabel(Stream buffer, BinaryWriter output, Label label)
		{
			label.Address = (uint)buffer.Position;
			if (label.Referenced == false && label.IsAsmLabel == false)
			{
				output.Write((byte)Op.Label);
			}
			else if (label.IsAsmLabel)
			{
				output.Write((byte)Op.Label);
			}
		}

		/// <summary>
		/// Markers emit no bytes; they only store the current byte offset as the From, To or Target
		/// of their exception info.
		/// </summary>
		private static void WriteAsException(Stream buffer, AsExceptionMarkerItem asExceptionMarkerItem)
		{
			foreach (var marker in asExceptionMarkerItem.Markers)
			{
				switch (marker.Type)
				{
					case AsExceptionInfoMarkerType.From:
						marker.Info.From = (U30)(uint)buffer.Position;
						break;
					case AsExceptionInfoMarkerType.To:
						marker.Info.To = (U30)(uint)buffer.Position;
						break;
					case AsExceptionInfoMarkerType.Target:
						marker.Info.Target = (U30)(uint)buffer.Position;
						break;
				}
			}
		}

		private void WriteCommand(
			Stream buffer, 
			BinaryWriter output, 
			Avm2Command command, 
			IReadOnlyDictionary<string, Label> labels)
		{
			// The opcode comes first, so WriteBranchCommand finds its operand starting at
			// buffer.Position.
			output.Write(command.OpCode);

			var branches = CheckCommandCanBranch(command);
			if (branches)
				WriteBranchCommand(buffer, output, command, labels);
			else
				command.WriteParameters(output);
		}

		/// <summary>
		/// Writes the 3-byte offset operand. A target that is already placed gives its offset at
		/// once, for example label at 4 and operand at 20: 4 - 23 = -19. A target that is not yet
		/// placed is queued for patching.
		/// </summary>
		private void WriteBranchCommand(Stream buffer, BinaryWriter output, Avm2Command command, IReadOnlyDictionary<string, Label> labels)
		{
			var ident = (string)command.Parameters[0]; // conditions always seem to have only one parameter

			Label gotoLabel;
			if (labels.TryGetValue(ident, out gotoLabel))
			{
				if (gotoLabel.HasAddress)
				{
					var distance = (int)(gotoLabel.Address - (uint)(buffer.Position + 3));
					Primitives.WriteS24(output, distance);
				}
				else
				{
					_replaceList.Add(new ReplaceInformation((uint)buffer.Position, gotoLabel));
					Primitives.WriteS24(output, 0);
				}
				// Both WriteLabel and the patch pass read this flag.
				gotoLabel.Referenced = true;
			}
			else //warn about unable to determine distance because label has never been defined
			{
				HasWarnings = true;
				Console.WriteLine("WARNING:{0}  {1} to an unknown label : ", ident, command.StringRepresentation);
				// The offset points back to byte 0: for an operand at 12 it is -15, and 15 - 15 =
				// 0.
				var distance = -(int)((uint)buffer.Position + 3);
				Primitives.WriteS24(output, distance);
			}
		}

		/// <summary>
		/// These are the same jump and conditional-jump opcodes that CheckForBranch handles; each
		/// takes one label operand, written as a 3-byte offset.
		/// </summary>
		private static bool CheckCommandCanBranch(Avm2Command command)
		{
			switch (command.OpCodeAsEnum)
			{
				case Op.IfNotLowerThan:
				case Op.IfNotLowerEqual:
				case Op.IfNotGreaterThan:
				case Op.IfNotGreaterEqual:
				case Op.Jump:
				case Op.IfTrue:
				case Op.IfFalse:
				case Op.IfEqual:
				case Op.IfNotEqual:
				case Op.IfLowerThan:
				case Op.IfLessEqual:
				case Op.IfGreaterThan:
				case Op.IfGreaterEqual:
				case Op.IfStrictEqual:
				case Op.IfStrictNotEqual:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Position of a zero branch operand and the label whose address must be patched into it.
		/// </summary>
		private struct ReplaceInformation
		{
			public readonly uint Address;
			public readonly Label Label;

			public ReplaceInformation(uint address, Label label)
			{
				Address = address;
				Label = label;
			}
		}
	}
}
