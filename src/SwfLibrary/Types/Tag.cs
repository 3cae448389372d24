using System.IO;

namespace SwfLibrary.Types
{
    public class Tag
    {
        public TagHeader Header = new TagHeader();
        public TagBody Body;
    }

    /// <summary>
    /// The record header: a short one holds type and length in 16 bits, a long one has the length
    /// 0x3F there and the real length in the 32 bits after.
    /// </summary>
    public class TagHeader
    {
        public int Type;
        public int Length;
        public bool IsLong;

        public void ReadExternal(BinaryReader input)
        {
            var codeAndLength = input.ReadUInt16();
            Type = codeAndLength >> 6;
            Length = codeAndLength & 0x3F;
            IsLong = Length == 0x3F;
            if (IsLong)
            {
                Length = input.ReadInt32();
            }
        }

        public void WriteExternal(BinaryWriter output)
        {
            IsLong |= Length >= 0x3F;
            output.Write((ushort) ((Type << 6) | (IsLong ? 0x3F : Length)));
            if (IsLong)
            {
                output.Write(Length);
            }
        }
    }
}
