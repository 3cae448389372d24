using System.Collections.Generic;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Disassembler.InstructionDisassembler
{
    /// <summary>
    /// Base for converters that turn one command into list items; the default handles nothing.
    /// </summary>
    public class InstructionDisassembler
    {
        protected MethodBodyDisassembler Parser;
        /**
     Abstract Instruction Converter
     Declares and implements the check and parse Method, which are used for every
     InstructionConverter independently. 
         **/

        /// Extender construction: Initializes the corresponding parser.
        /// 
        /// @param parser The method body parser which parses this command.
        ///
        public InstructionDisassembler(MethodBodyDisassembler parser)
        {
            Parser = parser;
        }

        /// Checks if the first byte of the remaining bytes expresses this command and parses it in that case.
        /// If not, no action will be done and the method returns false.
        /// 
        /// @return True, if the first byte was expressing this command and this command has been parsed. False if this
        ///         command does not apply.
        ///
        public virtual bool CheckAndParse(uint addr, Avm2Command command, List<InstructionListItem> instructions, Dictionary<string, Label> labels, LabelUtil labelUtil)
        {
            // Returning false lets the next converter try the command.
            return false;
        }
    }
}
