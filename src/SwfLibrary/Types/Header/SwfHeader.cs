/*
 * Reads and writes the frame part of the SWF header: a bit-packed rectangle of four signed
 * coordinates, then the byte-aligned frame rate and count. Signature, Version and FileLength are
 * left untouched by both methods.
 */
using System.IO;
using SwfLibrary.Types;
using SwfLibrary.Utils;

namespace SwfLibrary.Types.Header
{
    public enum SwfCompression
    {
        None,
        Zlib,
        Lzma
    }

    /// <summary>
    /// Signature, version and file length stand uncompressed in the first eight bytes; the frame
    /// size, rate and count are the start of the part that may be compressed.
    /// </summary>
    public class SwfHeader
    {
        public string Signature;
        public byte Version;
        public uint FileLength;
        public int XMin;
        public int XMax;
        public int YMin;
        public int YMax;
        public ushort FrameRate;
        public ushort FrameCount;

        public void ReadExternal(BinaryReader input)
        {
            // Clears bits left from an earlier bit read or write in the shared buffer, which would
            // otherwise be read as the rectangle's first bits.
            Primitives.ResetBuffer();
            var bits = (int) Primitives.ReadUB(input, 5);
            XMin = Primitives.ReadSB(input, bits);
            XMax = Primitives.ReadSB(input, bits);
            YMin = Primitives.ReadSB(input, bits);
            YMax = Primitives.ReadSB(input, bits);
            // The reader is already past the partly used last byte, so the UInt16 reads start on
            // the next byte; the reset stops a later bit read from using the leftover bits.
            Primitives.ResetBuffer();
            FrameRate = input.ReadUInt16();
            FrameCount = input.ReadUInt16();
        }

        public void WriteExternal(BinaryWriter output)
        {
            // All four coordinates share one width, the widest of the four; with 16 bits the
            // rectangle takes 5 + 4*16 = 69 bits, which FlushBits pads to 9 bytes.
            var bits = BitUtil.LengthSb(XMin);
            foreach (var value in new[] { XMax, YMin, YMax })
            {
                var length = BitUtil.LengthSb(value);
                if (length > bits)
                {
                    bits = length;
                }
            }
            Primitives.ResetBuffer();
            Primitives.WriteUB(output, bits, 5);
            Primitives.WriteSB(output, XMin, bits);
            Primitives.WriteSB(output, XMax, bits);
            Primitives.WriteSB(output, YMin, bits);
            Primitives.WriteSB(output, YMax, bits);
            Primitives.FlushBits(output);
            output.Write(FrameRate);
            output.Write(FrameCount);
        }
    }
}
