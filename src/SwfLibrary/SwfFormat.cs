/*
 * Reads and writes a whole SWF file. Read takes the 8-byte prefix straight from the stream,
 * decompresses the rest into memory according to the signature, then parses the remaining header
 * fields and every tag from that buffer, giving each tag a body object chosen by its type. Write
 * does the reverse: it serialises the header and the tags into memory, measuring each body to set
 * its tag length, then writes the prefix followed by the data, either raw or compressed with zlib
 * or LZMA. GetAbcs picks the DoAbc bodies out of the parsed tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ComponentAce.Compression.Libs.zlib;
using SharpCompress.Compressors.LZMA;
using SwfLibrary.Types;
using SwfLibrary.Types.Header;
using SwfLibrary.Types.Tags;
using FileAttributes = SwfLibrary.Types.Tags.FileAttributes;

namespace SwfLibrary
{
    /// <summary>
    /// A whole SWF file: the header and its tags in file order.
    /// </summary>
    public class SwfFormat
    {
        public const int TagFileAttributes = 69;
        public const int TagDoAbc = 82;
        public const int TagDefineBinaryData = 87;
        public const int TagSymbolClass = 76;

        public SwfHeader Header = new SwfHeader();
        public List<Tag> Tags = new List<Tag>();

        public void Read(Stream stream)
        {
            var input = new BinaryReader(stream);
            Header.Signature = Encoding.ASCII.GetString(input.ReadBytes(3));
            Header.Version = input.ReadByte();
            Header.FileLength = input.ReadUInt32();
            // FileLength counts the whole uncompressed file, and the 3 signature bytes, 1 version
            // byte and 4 length bytes already read make 8.
            var length = (int) Header.FileLength - 8;

            Stream body;
            switch (Header.Signature)
            {
                case "FWS":
                    body = stream;
                    break;
                case "CWS":
                    body = new ZLibStream(stream, CompressionMode.Decompress, true);
                    break;
                case "ZWS":
                    // Here the LZMA stream starts with a compressed length and five property
                    // bytes; the decoder is told to produce exactly length bytes.
                    var compressedLength = input.ReadUInt32();
                    var properties = input.ReadBytes(5);
                    body = new LzmaStream(properties, stream, compressedLength, length);
                    break;
                default:
                    throw new IOException("Not a SWF file : " + Header.Signature);
            }

            var data = new byte[length];
            var read = 0;
            while (read < length)
            {
                // Read may return fewer bytes than requested, so the loop continues until the body
                // is full, and a return of 0 means the data ended early.
                var count = body.Read(data, read, length - read);
                if (count == 0)
                {
                    throw new IOException("SWF file is shorter than its header says");
                }
                read += count;
            }

            var reader = new BinaryReader(new MemoryStream(data));
            // The rest of the header comes from the start of the decompressed buffer, before the
            // first tag.
            Header.ReadExternal(reader);
            Tags.Clear();
            while (reader.BaseStream.Position < length)
            {
                var tag = new Tag();
                tag.Header.ReadExternal(reader);
                tag.Body = CreateBody(tag);
                // Each body parses from its own buffer of exactly Header.Length bytes, so a body
                // that reads less still leaves the outer reader at the next tag.
                tag.Body.ReadExternal(new BinaryReader(new MemoryStream(reader.ReadBytes(tag.Header.Length))));
                Tags.Add(tag);
            }
        }

        private static TagBody CreateBody(Tag tag)
        {
            switch (tag.Header.Type)
            {
                case TagFileAttributes:
                    return new FileAttributes(tag);
                case TagDoAbc:
                    return new DoAbc(tag);
                case TagDefineBinaryData:
                    return new DefineBinaryData(tag);
                case TagSymbolClass:
                    return new SymbolClass(tag);
                default:
                    // Any type not listed here gets a DefaultBody.
                    return new DefaultBody(tag);
            }
        }

        public void Write(Stream stream, SwfCompression compression)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            Header.WriteExternal(writer);
            foreach (var tag in Tags)
            {
                var body = new MemoryStream();
                // Each body is written to its own buffer first so that its length is known before
                // its tag header is written.
                tag.Body.WriteExternal(new BinaryWriter(body));
                tag.Header.Length = (int) body.Length;
                tag.Header.WriteExternal(writer);
                body.WriteTo(buffer);
            }
            var data = buffer.ToArray();
            // The 8 prefix bytes are added back, matching the subtraction in Read.
            Header.FileLength = (uint) data.Length + 8;

            var output = new BinaryWriter(stream);
            Header.Signature = compression == SwfCompression.Zlib ? "CWS" : compression == SwfCompression.Lzma ? "ZWS" : "FWS";
            output.Write(Encoding.ASCII.GetBytes(Header.Signature));
            output.Write(Header.Version);
            output.Write(Header.FileLength);
            switch (compression)
            {
                case SwfCompression.None:
                    output.Write(data);
                    break;
                case SwfCompression.Zlib:
                    WriteZlib(output, data);
                    break;
                case SwfCompression.Lzma:
                    WriteLzma(output, data);
                    break;
            }
            output.Flush();
        }

        /// <summary>
        /// A zlib stream: the two header bytes, the deflated data and the big-endian Adler-32 of
        /// the uncompressed data.
        /// </summary>
        private static void WriteZlib(BinaryWriter output, byte[] data)
        {
            output.Write((byte) 0x78);
            output.Write((byte) 0x9C);
            // Flushing first puts the two header bytes on the base stream before DeflateStream
            // writes to it directly.
            output.Flush();
            using (var deflate = new DeflateStream(output.BaseStream, CompressionLevel.Optimal, true))
            {
                // Disposing the DeflateStream finishes the deflated data before the checksum is
                // appended; the base stream stays open.
                deflate.Write(data, 0, data.Length);
            }
            // The Adler-32 sum starts from 1 and covers the uncompressed data.
            var adler = (uint) new Adler32().adler32(1, data, 0, data.Length);
            // Most significant byte first: a sum of 0x11223344 is written as 0x11, 0x22, 0x33,
            // 0x44.
            output.Write(new[] { (byte) (adler >> 24), (byte) (adler >> 16), (byte) (adler >> 8), (byte) adler });
        }

        /// <summary>
        /// The SWF form of LZMA: the compressed length, the five property bytes, then the data
        /// without the size field that an .lzma file has.
        /// </summary>
        private static void WriteLzma(BinaryWriter output, byte[] data)
        {
            var compressed = new MemoryStream();
            byte[] properties;
            using (var lzma = new LzmaStream(LzmaEncoderProperties.Default, false, compressed))
            {
                lzma.Write(data, 0, data.Length);
                // The properties are taken while the encoder is still open.
                properties = lzma.Properties;
            }
            // The buffer is read only after the LzmaStream has been disposed, so the compressed
            // bytes are complete.
            var bytes = compressed.ToArray();
            output.Write((uint) bytes.Length);
            output.Write(properties);
            output.Write(bytes);
        }

        public List<DoAbc> GetAbcs()
        {
            // The DoAbc bodies come back in tag order; tags of any other type are skipped.
            return Tags.Select(tag => tag.Body).OfType<DoAbc>().ToList();
        }
    }
}
