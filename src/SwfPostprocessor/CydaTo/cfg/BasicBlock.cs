/*
 * A control flow graph node: a run of instructions starting at StartIndex and spanning Length
 * items, linked to predecessor and successor blocks, with a MaxStack value for stack analysis.
 */
using System;
using System.Collections.Generic;

namespace SwfPostprocessor.CydaTo.cfg
{
    public class BasicBlock
    {
        private int _length;
        public List<BasicBlock> Preds = new List<BasicBlock>();
        public List<BasicBlock> Succs = new List<BasicBlock>();
        public int MaxStack;

        public BasicBlock(int startIndex)
        {
            this.StartIndex = startIndex;
        }


        public int Length
        {
            get
            {
                return _length;
            }
            // Zero is rejected with an ArgumentException; no other value is checked.
            set
            {
                _length = value;
                if (_length == 0)
                {
                    throw new ArgumentException("lenght can't be 0");
                }
            }
        }
        public int StartIndex { get; private set; }
    }

}
