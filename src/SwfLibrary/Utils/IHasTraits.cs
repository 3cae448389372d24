using System.Collections.Generic;
using SwfLibrary.Abc.Traits;

namespace SwfLibrary.Utils
{
    /// <summary>
    /// An ABC entry that carries a trait list: an instance, a class or a script.
    /// </summary>
    public interface IHasTraits
    {
        List<TraitInfo> Traits { get; }
    }
}
