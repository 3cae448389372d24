/*
 * Block over an inclusive index range; start 4, end 6 gives length 3.
 */
namespace SwfPostprocessor.CydaTo.cfg
{
    public class NoCoverageBlock : BasicBlock
    {
        public NoCoverageBlock(int startIndex, int endIndex) : base(startIndex)
        {
            Length = endIndex + 1 - startIndex;
        }
    }
}
