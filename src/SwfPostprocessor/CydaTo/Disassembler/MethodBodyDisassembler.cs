using System;
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Disassembler
{
  /// <summary>
  /// Turns a method's bytecode into a list of labels, commands and exception markers.
  /// </summary>
  public class MethodBodyDisassembler
  {
    public static int CurrentBodyIndex;
    public uint CommandCount;
    protected List<InstructionDisassembler.InstructionDisassembler> Converters;
    public byte[] CurrentCode;
    public uint CurrentCodeAddr;
    public uint Length;
    private readonly ExistingLabelDisassembler _existingLabelDisassembler;

    public MethodBodyDisassembler()
    {
      _existingLabelDisassembler = new ExistingLabelDisassembler(this);
      Converters = new List<InstructionDisassembler.InstructionDisassembler>
                      {
                        new JumpDisassembler(this),
                        new LabelDisassembler(this),
                        new LookupSwitchDisassembler(this),
                        new NoChangeDisassembler(this)
                      };
    }

    /// <summary>
    /// Parses an avm2 method byte code into a more readable intermediate instruction list.
    /// </summary>
    public DisassembledMethodBody Disassemble(MethodBodyInfo body, Abc46 abc)
    {
      var dmb = new DisassembledMethodBody(body, abc);

      // Markers must be known before decoding so they can be inserted at the right addresses.
      dmb.AsExceptionUtil.AddMarkersForBody(body);

      CurrentCode = body.Code;
      CurrentCodeAddr = 0;

      Avm2Command prevcommand = null;
      Length = (uint)CurrentCode.Length;

      while (CurrentCodeAddr < Length)
      {
        uint currentAddr = CurrentCodeAddr;
        Avm2Command command = MoveToNextCommand();

        // Read commands are not converted to labels :(
        // To work around this we ensure that every command has a label on it :(

        _existingLabelDisassembler.CheckAndParse(currentAddr, command, dmb.InstructionListItems, dmb.Labels, dmb.LabelUtil);

        // Markers go after any label at this address and before the command itself.
        CheckAndInsertExceptionMarkers(dmb, currentAddr, prevcommand);

        // Vist the language path description tree
        // Only the first matching visitor gets called

        foreach (InstructionDisassembler.InstructionDisassembler visitor in Converters)
        {
          if (visitor.CheckAndParse(currentAddr, command, dmb.InstructionListItems, dmb.Labels, dmb.LabelUtil))
          {
            break;
          }
        }

        prevcommand = command;
      }

      return dmb;
    }

    /// <summary>
    /// Adds the exception markers for an address as one item after the current list end.
    /// </summary>
    private static void CheckAndInsertExceptionMarkers(DisassembledMethodBody dmb, uint addr, Avm2Command prevcommand)
    {
      if (!dmb.AsExceptionUtil.HasExceptions)
        return;

      List<AsExceptionMarker> markersForAddr = dmb.AsExceptionUtil.GetMarkersFor(addr);

      if (markersForAddr == null)
        return;

      // For return instructions also check if any te markers are an exit that we must jump before.
      if (prevcommand != null && (prevcommand.OpCodeAsEnum == Op.ReturnValue || prevcommand.OpCodeAsEnum == Op.ReturnVoid))
      {
        List<AsExceptionMarker> addBeforeReturn = new List<AsExceptionMarker>();

        addBeforeReturn.AddRange(markersForAddr.Where(asExceptionMarker => asExceptionMarker.Type == AsExceptionInfoMarkerType.To));

        if (addBeforeReturn.Count != 0)
        {
          foreach (AsExceptionMarker toRemove in addBeforeReturn)
            markersForAddr.Remove(toRemove);

          // End markers following a return are placed right before the return, ahead of any label
          // just added at this address, so the exception range closes before the method exits.
          dmb.InstructionListItems.Insert(dmb.InstructionListItems.LastIndexOf(prevcommand), new AsExceptionMarkerItem { Markers = addBeforeReturn });
        }
      }

      dmb.InstructionListItems.Add(new AsExceptionMarkerItem { Markers = markersForAddr });
    }

    public Avm2Command MoveToNextCommand()
    {
      // Opcode byte is consumed first; parameters are then read from the next byte.
      Avm2Command command = GetCommandAtIndex(CurrentCodeAddr++);
      if (command == null)
      {
        throw new Exception("Unknown opcode detected.");
      }

      // Consume parameters
      CurrentCodeAddr += command.ReadParameters(CurrentCode, CurrentCodeAddr);

      return command;
    }

    public Avm2Command GetCommandAtIndex(uint index)
    {
      Avm2Command command = Translator.ToCommand(CurrentCode[index]);
      if (command == null)
      {
        throw new Exception("Unknown opcode detected.");
      }
      return command;
    }
  }
}
