/*
 * Splits a disassembled method's flat instruction list into basic blocks, links them as
 * predecessors and successors, and can then estimate the maximum operand stack depth. The
 * constructor builds the graph at once: it maps label identifiers to list indices, then walks from
 * index 0 with a stack of pending blocks. A block ends at a label or at a jump, return, throw,
 * lookupswitch marker or exception marker carrying a To marker, and every destination found is
 * queued as another block. Blocks are created lazily by start index and kept sorted, so printing
 * and coverage checks go in list order. AnalyzeStackDepth relies on the lengths and edges built
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwfLibrary.Abc;
using SwfPostprocessor.CydaTo.Assembler;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.cfg
{
    public class ControlFlowGraph
    {
        /// <summary>
        /// One block per start index, created on first request by GetBlockAt. The sorted order
        /// makes every iteration follow the instruction list.
        /// </summary>
        private readonly SortedDictionary<int, BasicBlock> _indexedBasicBlocks;
        /// <summary>
        /// Maps each label identifier to the list index of its first occurrence. It is filled once,
        /// before any block is walked.
        /// </summary>
        private Dictionary<string, int> _labelIndices;
        private readonly List<InstructionListItem> _list;
        private readonly Abc46 _abc;
        /// <summary>
        /// Blocks already walked while building. AnalyzeStackDepth clears it and reuses it as the
        /// visited set of its recursive traversal.
        /// </summary>
        private readonly List<BasicBlock> _processedBlockList;
        private readonly DisassembledMethodBody _dmb;

        /// <summary>
        /// Pending blocks to walk. Despite the name it is a stack, so the destination found last is
        /// walked first.
        /// </summary>
        private System.Collections.Generic.Stack<BasicBlock> _queue;

        public ControlFlowGraph(DisassembledMethodBody dmb)
        {
            _dmb = dmb;
            _abc = dmb.Abc;
            _list = dmb.InstructionListItems;
            _indexedBasicBlocks = new SortedDictionary<int, BasicBlock>();
            _processedBlockList = new List<BasicBlock>();
            CreateBasicBlocks();
        }

        public BasicBlock EntryBlock { get; private set; }

        /// <summary>
        /// Every edge to the same index shares one BasicBlock, because a new block is created and
        /// registered only when none exists at that index.
        /// </summary>
        private BasicBlock GetBlockAt(int index)
        {
            BasicBlock bb;
            _indexedBasicBlocks.TryGetValue(index, out bb);

            if (bb == null)
            {
                bb = new BasicBlock(index);
                _indexedBasicBlocks[index] = bb;
            }

            return bb;
        }

        /// <summary>
        /// Lists the index ranges that lie before a block and are covered by no block, walking
        /// blocks in start order. Example: blocks at 0 with length 4 and at 7 give a gap from 4 to
        /// 6. The result is null rather than an empty list when nothing is found.
        /// </summary>
        public SortedList<int, NoCoverageBlock> CheckCoverage()
        {
            SortedList<int, NoCoverageBlock> list = new SortedList<int, NoCoverageBlock>();
            int lastPos = 0;
            if (_indexedBasicBlocks == null)
                return null;
            foreach (BasicBlock bb in _indexedBasicBlocks.Values)
            {
                if (bb.StartIndex > lastPos)
                    list.Add(lastPos, new NoCoverageBlock(lastPos, bb.StartIndex - 1));
                lastPos = bb.StartIndex + bb.Length;
            }

            return list.Count > 0 ? list : null;
        }

        public void PrintBasicBlocks()
        {
            int count = 0;
            Console.WriteLine("Begin cfg");
            foreach (BasicBlock bb in _indexedBasicBlocks.Values)
            {
                PrintBasicBlock(bb, count);
                count++;
            }
            Console.WriteLine("End cfg");
        }

        private void PrintBasicBlock(BasicBlock bb, int i)
        {
            Console.WriteLine("###Basic Block : {0}:{1} : stack : {2}", i, bb.StartIndex, bb.MaxStack);
            // The end index is inclusive: the block's last item is at start + length - 1.
            InstructionListPrinter.PrintFromTo(_list, _abc, bb.StartIndex, bb.StartIndex + bb.Length - 1);
            Console.WriteLine("###End Basic Block : {0}:{1}", i, bb.StartIndex);
        }

        private void CreateBasicBlocks()
        {
            // Label indices must exist before ProcessBlocks resolves jump targets through them.
            _labelIndices = CollectLabelIndices();
            _processedBlockList.Clear();
            _queue = new Stack<BasicBlock>();
            EntryBlock = GetBlockAt(0); 
            _queue.Push(EntryBlock);
            ProcessBlocks();
        }

        private void ProcessBlocks()
        {
            while (_queue.Count > 0)
                ProcessBlock(_queue.Pop(), 0);
        }

        /// <summary>
        /// Walks forward from the block start with a local cursor stack. After a conditional branch
        /// or exception marker, the cursor resumes just past it, so one block can span several such
        /// branches until a label, return, throw, jump or lookupswitch ends it and sets its Length.
        /// </summary>
        private void ProcessBlock(BasicBlock block, int depth)
        {
            // A block queued twice before its walk is walked once.
            if (_processedBlockList.Contains(block))
                return;
            _processedBlockList.Add(block);

            Stack<int> stack = new Stack<int>();
            
            stack.Push(block.StartIndex);

            while (stack.Count > 0)
            {
                int cursor = stack.Pop();
                // Starts one past the block's own start so a label there does not end the block at
                // once; a label right after a conditional branch does end it.
                int labelOpIndex = FindNextLabelOpIndex(Math.Max(cursor, block.StartIndex + 1));

                // Returns the next branch, throw, lookupswitch marker or To-carrying exception
                // marker at or after the cursor, or -1 when there is none.
                int branchInstructionIndex = FindNextBranchInstructionFor(cursor);

                // The block is split only when a branch also follows the label. With
                // branchInstructionIndex at -1 this comparison is false, and the error path below
                // is taken even if a label exists.
                if (labelOpIndex != -1 && labelOpIndex < branchInstructionIndex)
                {
                    // The instructions before the label stay in this block, and control falls
                    // through into the block that starts at the label.
                    block.Length = labelOpIndex - block.StartIndex; //next block begins at the label
                    BasicBlock neighborBlock = GetBlockAt(labelOpIndex);
                    neighborBlock.Preds.Add(block);
                    block.Succs.Add(neighborBlock);
                    if (!_processedBlockList.Contains(neighborBlock))
                        _queue.Push(neighborBlock);
                    return;
                }

                if (branchInstructionIndex == -1)
                {
                    // Block.Length is left as it was, and the rest of the list is printed for
                    // inspection.
                    Console.WriteLine("CFG might have an error; no label or branch / return found");
                    InstructionListPrinter.PrintFromTo(_list, _abc, cursor, _list.Count - 1);
                    return;
                }

                // Return
                if (BranchAtIndexIsReturnOrThrow(branchInstructionIndex))
                {
                    // The length includes the terminator itself: a block starting at 5 that
                    // returns at 9 has length 9 - 5 + 1 = 5.
                    block.Length = branchInstructionIndex - block.StartIndex + 1;
                    return;
                }

                //jump
                if (BranchAtIndexIsUnconditionalJump(branchInstructionIndex))
                {
                    block.Length = branchInstructionIndex - block.StartIndex + 1;
                    var avm2Command = _list[branchInstructionIndex] as Avm2Command;
                    if (avm2Command != null)
                    {
                        var labelId = (string)avm2Command.Parameters[0];
                        // The parameter was rewritten to a label id by JumpDisassembler. An id
                        // missing from _labelIndices makes the dictionary indexer throw
                        // KeyNotFoundException.
                        int destinationIndex = _labelIndices[labelId];
                        BasicBlock neighborBlock = GetBlockAt(destinationIndex);
                        neighborBlock.Preds.Add(block);
                        block.Succs.Add(neighborBlock);
                        if (!_processedBlockList.Contains(neighborBlock))
                            _queue.Push(neighborBlock);
                    }
                    return;
                }


                //conditional jump
                if (!BranchAtIndexIsLookupSwitch(branchInstructionIndex))
                {
                    //skips the conditional jump instruction
                    stack.Push(branchInstructionIndex + 1);
                }
                else
                {
                    block.Length = branchInstructionIndex - block.StartIndex + 1;
                }

                // Yields one label target for a conditional branch, every resolvable case target
                // plus the default for a switch, and the matching Target marker positions for an
                // exception marker.
                IEnumerable<int> destinations = GetBranchDestinationIndices(branchInstructionIndex);
                if (destinations == null)
                {
                    Console.WriteLine("CFG : no destinations for conditional branch in {0}",
                                      MethodBodyUtil.GetMethodBodyName(_dmb));
                    return;
                }

                // Select is lazy, so each destination block is fetched or created only as the loop
                // reaches it.
                IEnumerable<BasicBlock> neighborBlocks = destinations.Select(cur => GetBlockAt(cur));
                foreach (BasicBlock neighborBlock in neighborBlocks)
                {
                    neighborBlock.Preds.Add(block);
                    block.Succs.Add(neighborBlock);
                    if (!_processedBlockList.Contains(neighborBlock))
                        _queue.Push(neighborBlock);
                }
            }
        }

        private bool BranchAtIndexIsLookupSwitch(int index)
        {
            LookupSwitchMarkerItem avm2Command = _list[index] as LookupSwitchMarkerItem;
            return avm2Command != null;
        }


        private int FindNextLabelOpIndex(int currentIndex)
        {
            int instructionCount = _list.Count;
            for (int i = currentIndex; i < instructionCount; ++i)
            {
                if (_list[i] is Label)
                {
                    return i;
                }

            }
            return -1;
        }
      
        /// <summary>
        /// Later duplicates of an identifier only print a warning, so every jump to that identifier
        /// resolves to its first index.
        /// </summary>
        private Dictionary<string, int> CollectLabelIndices()
        {
            Dictionary<string, int> list = new Dictionary<string, int>();

            for (int i = 0; i < _list.Count; i++)
            {
                InstructionListItem item = _list[i];

                if (!(item is Label))
                    continue;

                var label = item as Label;

                if (list.ContainsKey(label.Identifier))
                {
                    Console.WriteLine("Warning : CFG : Duplicate Label Found");
                }
                else
                    list.Add(label.Identifier, i);
            }

            return list;
        }


        private IEnumerable<int> GetBranchDestinationIndices(int index)
        {
            if (_list[index] is Avm2Command)
            {
                Avm2Command command = _list[index] as Avm2Command;
                if (command != null)
                {
                    var list = new List<int>();

                    // Bail out if this is a return instruction.
                    if (command.IsReturn())
                    {
                        return null;
                    }

                    // Only the first parameter is read, so a conditional branch gives a single
                    // destination. If its label is unknown, the result is an empty list rather
                    // than null.
                    var firstDestLabelKey = (string) command.Parameters[0];
                    if (firstDestLabelKey != null && _labelIndices.ContainsKey(firstDestLabelKey))
                        list.Add(_labelIndices[firstDestLabelKey]);

                    return list;
                }
            }
            else if (_list[index] is LookupSwitchMarkerItem)
            {
                LookupSwitchMarkerItem switchItem = _list[index] as LookupSwitchMarkerItem;
                if (switchItem != null)
                {
                    var list = new List<int>();
                    foreach (string label in switchItem.Labels)
                    {
                        if (_labelIndices.ContainsKey(label))
                            list.Add(_labelIndices[label]);
                    }
                    // The default target is appended after the case targets, which keep their
                    // order.
                    list.Add(_labelIndices[switchItem.DefaultLabelId]);
                    return list;
                }
            }
            else if (_list[index] is AsExceptionMarkerItem)
            {
                AsExceptionMarkerItem asExceptionItem = _list[index] as AsExceptionMarkerItem;
                if (asExceptionItem != null)
                {
                    var list = new List<int>();
                    foreach (AsExceptionMarker toMarker in asExceptionItem.Markers)
                    {
                        if (toMarker.Type != AsExceptionInfoMarkerType.To)
                            continue;
                        // Setting Hit on the To marker here, and on its Target in
                        // FindTargetMarker, records that the graph linked the pair.
                        toMarker.Hit = true;
                        int found = FindTargetMarker(toMarker);
                        if (found == -1)
                            continue;
                        list.Add(found);
                    }
                    return list;
                }
            }
            return null;
        }


        /// <summary>
        /// Scans the whole list for the first marker item that holds a Target marker with the same
        /// Id. It returns that item's index, which becomes the start of a block, or -1 after a log
        /// line.
        /// </summary>
        private int FindTargetMarker(AsExceptionMarker toMarker)
        {
            for (int j = 0; j < _list.Count; j++)
            {
                if (!(_list[j] is AsExceptionMarkerItem))
                    continue;

                var markerItem = _list[j] as AsExceptionMarkerItem;
                if (markerItem == null)
                    continue;

                foreach (AsExceptionMarker marker in markerItem.Markers)
                {
                    if (marker.Type != AsExceptionInfoMarkerType.Target)
                        continue;

                    if (marker.Id != toMarker.Id)
                        continue;

                    marker.Hit = true;
                    return j; //j == target marker index!
                }
            }
            Console.WriteLine("Could not find target on ");
            return -1;
        }

        private bool BranchAtIndexIsReturnOrThrow(int index)
        {
            var command = _list[index] as Avm2Command;
            // A throw ends a block just as a return does, with no successors.
            return command != null
                   && (command.IsReturn() || command.OpCodeAsEnum == Op.Throw);
        }

        private bool BranchAtIndexIsUnconditionalJump(int index)
        {
            var command = _list[index] as Avm2Command;
            return command != null
                   && command.OpCodeAsEnum == Op.Jump;
        }

        /// <summary>
        /// The scan includes currentIndex. A marker item counts only when at least one of its
        /// markers is a To marker, so items holding only other marker types are passed over.
        /// </summary>
        private int FindNextBranchInstructionFor(int currentIndex)
        {
            int instructionCount = _list.Count;
            for (int i = currentIndex; i < instructionCount; ++i)
            {
                if (_list[i] is AsExceptionMarkerItem)
                {
                    AsExceptionMarkerItem markerItem = _list[i] as AsExceptionMarkerItem;


                    if (markerItem != null)
                    {
                        if (markerItem.Markers.Any(marker => marker.Type == AsExceptionInfoMarkerType.To))
                        {
                            //Use it only if its a start marker
                            return i;
                        }
                    }
                }
                if (_list[i] is Avm2Command)
                {
                    Avm2Command command = _list[i] as Avm2Command;
                    if (command != null)
                    {
                        if (command.IsBranchInstruction())
                        {
                            return i;
                        }
                        if (command.OpCodeAsEnum == Op.Throw)
                            return i;
                    }
                }
                if (_list[i] is LookupSwitchMarkerItem)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Runs in two passes. First, each block's MaxStack becomes the highest running sum of
        /// GetStackDelta over its commands, starting from 0, with non-command items skipped.
        /// Example: deltas +1, +1, -1 give sums 1, 2, 1, so MaxStack is 2, and a block that only
        /// pops gets 0. Then a depth-first walk from the entry block adds to each block the largest
        /// result among its successors.
        /// </summary>
        public int AnalyzeStackDepth()
        {
            //calc stack deltas from inside out
            foreach (KeyValuePair<int, BasicBlock> pair in _indexedBasicBlocks)
            {
                BasicBlock bb = pair.Value;

                int delta = 0;
                int maxDelta = 0;
                for (int i = bb.StartIndex; i < (bb.StartIndex + bb.Length); i++)
                {
                    var avm2Command = _list[i] as Avm2Command;
                    if (avm2Command == null)
                        continue;

                    delta += avm2Command.GetStackDelta();
                    maxDelta = Math.Max(delta, maxDelta);
                }
                bb.MaxStack = maxDelta;
            }
            // The visited set left from construction must be emptied, or the traversal would skip
            // every block.
            _processedBlockList.Clear();
            return TraverseBlockStackDepth(EntryBlock);
        }


        /// <summary>
        /// Each block is updated once, becoming its own peak plus the largest successor result.
        /// Example: an entry block of 2 with leaf successors of 3 and 1 yields 5. A block met
        /// again, as in a loop, returns its MaxStack as it stands at that moment.
        /// </summary>
        private int TraverseBlockStackDepth(BasicBlock block)
        {
            if (!_processedBlockList.Contains(block))
            {
                _processedBlockList.Add(block);
                int deltaSum = block.Succs.Aggregate(0,
                                                     (current, succ) =>
                                                     Math.Max(TraverseBlockStackDepth(succ), current));

                block.MaxStack += deltaSum;
            }
            return block.MaxStack;
        }

        public int AnalyzeScopeDepth()
        {
            // Always returns 0.
            return 0;
        }
    }
}
