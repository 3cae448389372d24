/*
 * Writes a console dump of an instruction list, one entry per item, prefixed with an index.
 * PrintInstruction dispatches first on the item's runtime type and then, for Avm2Command, on the
 * opcode. For several opcodes the first parameter is a U30 index, which is resolved through the
 * ABC constant pool into a string or a resolved multiname. Avm2Command helpers write without a
 * line break, and the shared " Stack : " line then completes the entry. Print keeps a running
 * counter that exception-marker items do not advance, while PrintFromTo prints list positions as
 * they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Constants;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Util
{
    class InstructionListPrinter
    {
        /// <summary>
        /// Prints the items from index from to index to, both inclusive, so to must be less than
        /// the list count. The index returned by PrintInstruction is ignored here, so every item,
        /// markers included, is labelled with its own list position.
        /// </summary>
        public static void PrintFromTo(List<InstructionListItem> instructions, Abc46 abc, int from, int to)
        {
            for( int i = from; i <= to; i++)
            {
                var instructionListItem = instructions[i];
                PrintInstruction(instructionListItem, abc, i);
            }
        }

        public static void Print(List<InstructionListItem> instructions, Abc46 abc)
        {
            int i = 0;
            foreach (var instruction in instructions)
            {
                // Threads the counter through PrintInstruction. For an exception marker the
                // counter comes back one lower, and the i++ below then restores it. For example, a
                // command, a marker and a command are printed as 0, 1 and 1.
                i = PrintInstruction(instruction, abc, i);
                i++;
            }
        }

        /// <summary>
        /// Returns i unchanged for every item except an AsExceptionMarkerItem, for which it returns
        /// i - 1. An item that matches none of the types tested prints nothing.
        /// </summary>
        static int PrintInstruction(InstructionListItem instruction, Abc46 abc, int i)
        {
            if (instruction is Avm2Command)
            {
                var avm2 = (Avm2Command) instruction;
                // For FindPropertyStrict, CallPropertyVoid, GetLex, FindProperty, SetProperty,
                // GetProperty and CallProperty, the first parameter is read as a multiname index.
                // DebugFile and PushString read it as a string-table index. Any other opcode falls
                // to PrintDefault and prints only its text.
                switch (avm2.OpCodeAsEnum)
                {
                    case Translation.Op.FindPropertyStrict:
                        PrintFindPropertyStrict(avm2, abc, i);
                        break;
                    case Translation.Op.DebugFile:
                        PrintDebug(avm2, abc, i);
                        break;
                    case Translation.Op.CallPropertyVoid:
                        PrintCallPropertyVoid(avm2, abc, i);
                        break;
                    case Translation.Op.GetLex:
                        PrintGetLex(avm2, abc, i);
                        break;
                    case Translation.Op.FindProperty:
                        PrintFindProperty(avm2, abc, i);
                        break;
                    case Translation.Op.SetProperty:
                        PrintSetProperty(avm2, abc, i);
                        break;
                    case Translation.Op.GetProperty:
                        PrintGetProperty(avm2, abc, i);
                        break;
                    case Translation.Op.CallProperty:
                        PrintCallProperty(avm2, abc, i);
                        break;
                    case Translation.Op.Jump:
                        PrintJump(avm2, i);
                        break;
                    // IfNotEqual reuses PrintJump, which prints the raw first parameter.
                    case Translation.Op.IfNotEqual:
                        PrintJump(avm2, i);
                        break;
                    case Translation.Op.PushString:
                        PrintPushString(avm2, abc, i);
                        break;
                    case Translation.Op.GetLocal:
                        PrintGetLocal(avm2, i);
                        break;
                    case Translation.Op.IfTrue:
                        PrintIfTrue(avm2, i);
                        break;
                    case Translation.Op.PushByte:
                        PrintPushByte(avm2, i);
                        break;
                    default:
                        PrintDefault(avm2, i);
                        break;
                }
                // Finishes the line started by the helper above by appending the command's stack
                // delta.
                Console.WriteLine(" Stack : " + avm2.GetStackDelta());
            }else if (instruction is Label)
                PrintLabel(instruction, i);
            else if (instruction is LookupSwitchMarkerItem)
                PrintLookupSwitch(instruction, i);
            else if (instruction is AsExceptionMarkerItem)
            {
                PrintAsExceptionMarkerListItem(instruction as AsExceptionMarkerItem, i);
                // A marker does not take an index of its own, so the counter is stepped back;
                // Print's following i++ then leaves it where it was.
                i--;
            }
            else if (instruction is NoPInstruction)
                PrintRemovedInstruction(i);

            return i;
        }

        /// <summary>
        /// The first parameter must be a U30, or the cast throws; its value selects the entry in
        /// the constant-pool string table that is printed.
        /// </summary>
        static void PrintDebug(Avm2Command avm2, Abc46 abc, int i)
        {
            StringInfo stringInfo = abc.ConstantPool.StringTable[
                (int) ((U30) avm2.Parameters[0]).Value];
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, stringInfo);
        }

        /// <summary>
        /// Resolves the first parameter, a U30 index into the multiname table, to a name through
        /// NameUtil. The other multiname helpers below follow the same pattern.
        /// </summary>
        static void PrintGetProperty(Avm2Command avm2, Abc46 abc, int i)
        {
            string name = NameUtil.ResolveMultiname(abc,
                abc.ConstantPool.MultinameTable[(int)((U30)avm2.Parameters[0]).Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }

        private static void PrintRemovedInstruction(int i)
        {
            Console.Write("     {0}:removedInstruction\n",i);
        }

        static void PrintFindProperty(Avm2Command avm2, Abc46 abc, int i)
        {
            string name = NameUtil.ResolveMultiname(abc,
                abc.ConstantPool.MultinameTable[(int)((U30) avm2.Parameters[0]).Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }

        static void PrintLookupSwitch(object instruction, int i)
        {
            Console.Write("     {0}:Lookupswitch ",i);
        }

        static void PrintLabel(object instruction, int i)
        {
            var label = (Label) instruction;
            Console.WriteLine("     {0}:Label : {1} : isAsmLabel : {2} ",i, label.Identifier, label.IsAsmLabel);
        }

        /// <summary>
        /// One marker item can carry several markers, and each one is printed on its own line with
        /// the same index. Only From markers also show the original Info.From value.
        /// </summary>
        private static void PrintAsExceptionMarkerListItem(AsExceptionMarkerItem asExceptionMarkerItem, int i)
        {
            foreach (var asExceptionMarker in asExceptionMarkerItem.Markers)
            {
                if(asExceptionMarker.Type == AsExceptionInfoMarkerType.From)
                    Console.WriteLine(" {2}:Exception Marker {0} From, orig : {1}", asExceptionMarker.Id, asExceptionMarker.Info.From.Value,i);
                if(asExceptionMarker.Type == AsExceptionInfoMarkerType.To)
                    Console.WriteLine(" {1}:Exception Marker {0} To", asExceptionMarker.Id,i);
                if(asExceptionMarker.Type == AsExceptionInfoMarkerType.Target)
                    Console.WriteLine("\t{1}:Exception Marker {0} Target", asExceptionMarker.Id,i);
            }
        }

        static void PrintSetProperty(Avm2Command avm2, Abc46 abc, int i)
        {
            string name = NameUtil.ResolveMultiname(abc,
                abc.ConstantPool.MultinameTable[(int)((U30)avm2.Parameters[0]).Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }

        static void PrintDefault(Avm2Command avm2, int i)
        {
            Console.Write("     {0}:{1}", i, avm2.StringRepresentation);
        }

        static void PrintPushByte(Avm2Command avm2, int i)
        {
            var par = avm2.Parameters[0];
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, par);
        }

        static void PrintGetLocal(Avm2Command avm2, int i)
        {
            // The number printed comes from the command's own GetLocal() and not from the raw
            // parameter list.
            int id = avm2.GetLocal();
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, id);
        }

        static void PrintIfTrue(Avm2Command avm2, int i)
        {
            // Prints the parameter object as it stands, with no constant-pool lookup.
            var par = avm2.Parameters[0];
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, par);
        }

        static void PrintPushString(Avm2Command avm2, Abc46 abc, int i)
        {
            // For PushString the parameter is a U30 index into the string table, and the
            // StringInfo found there is printed.
            U30 par = (U30) avm2.Parameters[0];
            StringInfo info = abc.ConstantPool.StringTable[(int) par.Value];
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, info);
        }

        static void PrintCallProperty(Avm2Command avm2, Abc46 abc, int i)
        {
            var par = (U30) avm2.Parameters[0];
            string name = NameUtil.ResolveMultiname(abc, abc.ConstantPool.MultinameTable[(int) par.Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }

        static void PrintGetLex(Avm2Command avm2, Abc46 abc, int i)
        {
            string name = NameUtil.ResolveMultiname(abc,
                abc.ConstantPool.MultinameTable[(int) ((U30) avm2.Parameters[0]).Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }

        static void PrintFindPropertyStrict(Avm2Command avm2, Abc46 abc, int i)
        {
            string name = NameUtil.ResolveMultiname(abc,
                abc.ConstantPool.MultinameTable[(int) ((U30) avm2.Parameters[0]).Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }

        static void PrintJump(Avm2Command avm2, int i)
        {
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, avm2.Parameters[0]);
        }

        static void PrintCallPropertyVoid(Avm2Command avm2, Abc46 abc, int i)
        {
            string name = NameUtil.ResolveMultiname(abc,
                abc.ConstantPool.MultinameTable[(int) ((U30) avm2.Parameters[0]).Value]);
            Console.Write("     {0}:{1}:{2}", i, avm2.StringRepresentation, name);
        }
    }
}
