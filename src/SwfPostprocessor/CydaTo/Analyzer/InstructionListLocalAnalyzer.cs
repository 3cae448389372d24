/*
 * Finds how many local registers an instruction list needs by scanning only its Avm2Command items
 * and keeping the largest register index seen, plus one. A list that uses no register gives 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Analyzer
{
    public class InstructionListLocalAnalyzer
    {
        /// <summary>
        /// The highest register any instruction reads or writes, plus one.
        /// </summary>
        public int GetMaxLocalCount(List<InstructionListItem> instructions)
        {
            var count = 0;
            foreach (var command in instructions.OfType<Avm2Command>())
            {
                switch (command.OpCodeAsEnum)
                {
                    case Op.GetLocal0:
                    case Op.GetLocal1:
                    case Op.GetLocal2:
                    case Op.GetLocal3:
                        // GetLocal returns the register number 0 to 3 for these four opcodes.
                        count = Math.Max(count, command.GetLocal() + 1);
                        break;
                    case Op.SetLocal0:
                    case Op.SetLocal1:
                    case Op.SetLocal2:
                    case Op.SetLocal3:
                        // The four setlocal opcodes are consecutive in AVM2, so the distance from
                        // SetLocal0 is the register; setlocal_2 gives 3.
                        count = Math.Max(count, command.OpCode - (byte)Op.SetLocal0 + 1);
                        break;
                    case Op.HasNext2:
                        // hasnext2 names two registers. This checks the second one, then falls
                        // through to check the first; registers 4 and 5 give at least 6.
                        count = Math.Max(count, (int)(U30)command.Parameters[1] + 1);
                        goto case Op.GetLocal;
                    case Op.GetLocal:
                    case Op.SetLocal:
                    case Op.Kill:
                    case Op.IncrementLocal:
                    case Op.IncrementLocalInt:
                    case Op.DecrementLocal:
                    case Op.DecrementLocalInt:
                        // The first operand, read as a U30, is the register index.
                        count = Math.Max(count, (int)(U30)command.Parameters[0] + 1);
                        break;
                }
            }
            return count;
        }
    }
}
