#region

using System.IO;
using SwfLibrary.Types;
using SwfLibrary.Utils;

#endregion

namespace SwfLibrary.Types.Tags
{
    /// <summary>
    /// A placeholder for unimplemented tags
    /// Bodies are written as a byte array
    /// </summary>
    public class DefaultBody : TagBody
    {
        protected byte[] _body;

        public DefaultBody(Tag parent) : base(parent)
        {
        }

        public override void ReadExternal(BinaryReader input)
        {
            // The tag body is held whole, so whatever bytes were read are written back unchanged
            // and the header length stays valid.
            _body = input.ReadBytes(_parent.Header.Length);
        }

        public override void WriteExternal(BinaryWriter output)
        {
            output.Write(_body);
        }
    }
}
