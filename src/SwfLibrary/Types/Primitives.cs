using System.IO;
using System.Text;

namespace SwfLibrary.Types
{
    /// <summary>
    /// Reads and writes the SWF and ABC number forms. The bit fields go through one buffer shared
    /// by reads and writes, so each bit run starts with ResetBuffer and a written one ends with
    /// FlushBits.
    /// </summary>
    public static class Primitives
    {
        private static byte _bitBuffer;
        private static int _bitCount;

        public static void ResetBuffer()
        {
            _bitBuffer = 0;
            _bitCount = 0;
        }

        /// <summary>
        /// Reads bits most significant first, taking a new byte whenever the buffered one is used
        /// up.
        /// </summary>
        public static uint ReadUB(BinaryReader input, int bits)
        {
            uint result = 0;
            for (var i = 0; i < bits; i++)
            {
                if (_bitCount == 0)
                {
                    _bitBuffer = input.ReadByte();
                    _bitCount = 8;
                }
                _bitCount--;
                result = (result << 1) | (uint) ((_bitBuffer >> _bitCount) & 1);
            }
            return result;
        }

        public static int ReadSB(BinaryReader input, int bits)
        {
            var value = ReadUB(input, bits);
            if (bits > 0 && bits < 32 && (value & (1u << (bits - 1))) != 0)
            {
                value |= uint.MaxValue << bits;
            }
            return (int) value;
        }

        public static void WriteUB(BinaryWriter output, uint value, int bits)
        {
            for (var i = bits - 1; i >= 0; i--)
            {
                _bitBuffer |= (byte) (((value >> i) & 1) << (7 - _bitCount));
                _bitCount++;
                if (_bitCount == 8)
                {
                    output.Write(_bitBuffer);
                    ResetBuffer();
                }
            }
        }

        public static void WriteSB(BinaryWriter output, int value, int bits)
        {
            WriteUB(output, (uint) value, bits);
        }

        /// <summary>
        /// Writes the partly filled byte, padded with zero bits.
        /// </summary>
        public static void FlushBits(BinaryWriter output)
        {
            if (_bitCount > 0)
            {
                output.Write(_bitBuffer);
            }
            ResetBuffer();
        }

        /// <summary>
        /// Seven bits a byte, lowest first, while the high bit says another byte follows.
        /// </summary>
        public static uint ReadU32(BinaryReader input)
        {
            uint result = 0;
            for (var shift = 0; shift < 35; shift += 7)
            {
                var b = input.ReadByte();
                result |= (uint) (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            return result;
        }

        public static void WriteU32(BinaryWriter output, uint value)
        {
            do
            {
                var b = (byte) (value & 0x7F);
                value >>= 7;
                if (value != 0)
                {
                    b |= 0x80;
                }
                output.Write(b);
            } while (value != 0);
        }

        public static int ReadS32(BinaryReader input)
        {
            return (int) ReadU32(input);
        }

        public static void WriteS32(BinaryWriter output, int value)
        {
            WriteU32(output, (uint) value);
        }

        public static U30 ReadU30(BinaryReader input)
        {
            return new U30 { Value = ReadU32(input) };
        }

        public static void WriteU30(BinaryWriter output, uint value)
        {
            WriteU32(output, value);
        }

        public static void WriteU30(BinaryWriter output, U30 value)
        {
            WriteU32(output, value.Value);
        }

        /// <summary>
        /// Three bytes, lowest first, sign extended from bit 23.
        /// </summary>
        public static S24 ReadS24(BinaryReader input)
        {
            var value = input.ReadByte() | (input.ReadByte() << 8) | (input.ReadByte() << 16);
            return new S24 { Value = (value << 8) >> 8 };
        }

        public static void WriteS24(BinaryWriter output, int value)
        {
            output.Write((byte) value);
            output.Write((byte) (value >> 8));
            output.Write((byte) (value >> 16));
        }

        public static double ReadD64(BinaryReader input)
        {
            return input.ReadDouble();
        }

        public static void WriteD64(BinaryWriter output, double value)
        {
            output.Write(value);
        }

        /// <summary>
        /// The ABC string: its UTF-8 byte count as u30, then the bytes.
        /// </summary>
        public static string ReadString(BinaryReader input)
        {
            var length = (int) ReadU32(input);
            return Encoding.UTF8.GetString(input.ReadBytes(length));
        }

        public static void WriteString(BinaryWriter output, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteU32(output, (uint) bytes.Length);
            output.Write(bytes);
        }
    }
}
