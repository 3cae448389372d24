using System.Collections.Generic;

namespace SwfPostprocessor.Dissassembler.Utils
{
    /// <summary>
    /// Gives each byte address of a method one label id and remembers the addresses asked for, so
    /// the disassembler can put a label there when it reaches it.
    /// </summary>
    public class LabelUtil
    {
        private readonly HashSet<long> _marked = new HashSet<long>();

        public string GetLabelIdString(long address)
        {
            _marked.Add(address);
            return "L" + address;
        }

        public bool IsMarked(long address)
        {
            return _marked.Contains(address);
        }

        public void Clear()
        {
            _marked.Clear();
        }
    }
}
