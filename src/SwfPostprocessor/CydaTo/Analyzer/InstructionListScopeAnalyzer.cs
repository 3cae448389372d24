using System.Collections.Generic;
using System.Linq;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;

namespace SwfPostprocessor.CydaTo.Analyzer
{
    public class InstructionListScopeAnalyzer
    {
        /// <summary>
        /// The deepest scope level the list reaches, walking it in order: pushscope and pushwith
        /// go one level up, popscope one down.
        /// </summary>
        public int GetMaxScopeDepth(List<InstructionListItem> instructions)
        {
            var depth = 0;
            var maxDepth = 0;
            foreach (var command in instructions.OfType<Avm2Command>())
            {
                switch (command.OpCodeAsEnum)
                {
                    case Op.PushScope:
                    case Op.PushWith:
                        depth++;
                        break;
                    case Op.PopScope:
                        depth--;
                        break;
                }
                if (depth > maxDepth)
                {
                    maxDepth = depth;
                }
            }
            return maxDepth;
        }
    }
}
