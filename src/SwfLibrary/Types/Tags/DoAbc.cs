/*
 * DoAbc tag body: it reads a 32-bit flags word and then hands the rest of the tag to an Abc46
 * block. The block is parsed on read and serialized again on write. The Abc property exposes the
 * parsed block so it can be inspected or replaced between the two calls.
 */
#region

using System;
using System.IO;
using SwfLibrary.Abc;

#endregion

namespace SwfLibrary.Types.Tags
{
    public class DoAbc : TagBody
    {
        protected uint Flags;
        protected Abc46 _abc;

        public DoAbc(Tag parent) : base(parent)
        {
        }

        public override void ReadExternal(BinaryReader input)
        {
            Flags = input.ReadUInt32();
            // The Abc46 block is given its byte length before parsing: the tag length minus the
            // 4-byte flags word.
            _abc = new Abc46
            {
                Length = (uint) (_parent.Header.Length - sizeof (UInt32))
            };
            _abc.ReadExternal(input);
        }

        public override void WriteExternal(BinaryWriter output)
        {
            output.Write(Flags);
            _abc.WriteExternal(output);
        }

        public Abc46 Abc
        {
            get
            {
                return _abc;
            }
            set
            {
                _abc = value;
            }
        }
    }
}
