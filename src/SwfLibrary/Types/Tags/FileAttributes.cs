/*
 * FileAttributes tag body: it unpacks a 32-bit field of one-bit flags, multi-bit reserved runs and
 * a 24-bit tail through the bit-level Primitives reader. It packs the same fields back with the
 * bit writer. The widths 1+1+1+1+1+2+1+24 add up to 32 bits, so read and write each cover exactly
 * 4 bytes, and the two methods must list the fields in the same order.
 */
#region

using System.IO;
using SwfLibrary;

#endregion

namespace SwfLibrary.Types.Tags
{
    /// <summary>
    /// Defines Flags to be applied to an swf file
    /// </summary>
    public class FileAttributes : TagBody
    {
        private uint _reserved;
        private uint _useDirectBlit;
        private uint _useGpu;
        private uint _hasMetaData;
        private uint _actionScript3;
        private uint _reserved2;
        private uint _useNetwork;
        private uint _reserved3;
        
        private byte[] _body;

        public FileAttributes(Tag parent) : base(parent)
        {
        }

        public override void ReadExternal(BinaryReader input)
        {
            // The shared bit buffer is reset first, so no bits left over from an earlier read leak
            // into this tag.
            Primitives.ResetBuffer();
            _reserved = Primitives.ReadUB(input, 1);
            _useDirectBlit = Primitives.ReadUB(input, 1);
            _useGpu = Primitives.ReadUB(input, 1);
            _hasMetaData = Primitives.ReadUB(input, 1);
            _actionScript3 = Primitives.ReadUB(input, 1);
            _reserved2 = Primitives.ReadUB(input, 2);
            _useNetwork = Primitives.ReadUB(input, 1);
            _reserved3 = Primitives.ReadUB(input, 24);
        }

        public override void WriteExternal(BinaryWriter output)
        {
            // The direct-blit flag is forced to 1 on every write, whatever value was read.
            _useDirectBlit = 1;
            Primitives.WriteUB(output, _reserved, 1);
            Primitives.WriteUB(output, _useDirectBlit, 1);
            Primitives.WriteUB(output, _useGpu, 1);
            Primitives.WriteUB(output, _hasMetaData, 1);
            Primitives.WriteUB(output, _actionScript3, 1);
            Primitives.WriteUB(output, _reserved2, 2);
            Primitives.WriteUB(output, _useNetwork, 1);
            Primitives.WriteUB(output, _reserved3, 24);
            // Flushing emits any bits still held in the bit writer. Without it the last partial
            // byte would not reach the output.
            Primitives.FlushBits(output);
        }
    }
}
