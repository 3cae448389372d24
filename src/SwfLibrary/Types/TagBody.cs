/*
 * Base for a tag's payload: each subclass reads and writes its own bytes and keeps its owning Tag.
 */
using System.IO;

namespace SwfLibrary.Types
{
    public abstract class TagBody
    {
        protected Tag _parent;

        protected TagBody(Tag parent)
        {
            _parent = parent;
        }

        public abstract void ReadExternal(BinaryReader input);

        public abstract void WriteExternal(BinaryWriter output);
    }
}
