/*
 * DefineBinaryData tag body: it reads a 16-bit character id and a 32-bit reserved field, then
 * treats the rest of the tag as raw data. It writes the same three parts back in the same order.
 */
#region

using System.IO;
using SwfLibrary.Types;
using SwfLibrary.Utils;

#endregion

namespace SwfLibrary.Types.Tags
{
    public class DefineBinaryData : TagBody
    {
        public byte[] Data;

        private ushort _characterId;
        private uint _reserved;

        public DefineBinaryData(Tag parent) : base(parent)
        {
        }

        public override void ReadExternal(BinaryReader input)
        {
            _characterId = input.ReadUInt16();
            _reserved = input.ReadUInt32();
            // The body's length is the header length minus the 2-byte id and the 4-byte reserved
            // field. For example, a 100-byte tag yields 94 data bytes.
            var dataLength = _parent.Header.Length - 2 - 4;
            Data = input.ReadBytes(dataLength);
        }

        public override void WriteExternal(BinaryWriter output)
        {
            output.Write(_characterId);
            output.Write(_reserved);
            output.Write(Data);
        }
    }
}
