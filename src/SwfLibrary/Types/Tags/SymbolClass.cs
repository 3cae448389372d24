/*
 * SymbolClass tag body: it is kept as an opaque byte array sized by the tag header. It is written
 * back unchanged, so the tag round-trips without being interpreted.
 */
#region

using System.IO;
using SwfLibrary;
using SwfLibrary.Types;

#endregion

namespace SwfLibrary.Types.Tags
{
    public class SymbolClass : TagBody
    {
        protected byte[] Body;

        public SymbolClass(Tag parent) : base(parent)
        {
        }

        public override void ReadExternal(BinaryReader input)
        {
            Body = input.ReadBytes(_parent.Header.Length);
        }

        public override void WriteExternal(BinaryWriter output)
        {
            output.Write(Body);
        }
    }
}
