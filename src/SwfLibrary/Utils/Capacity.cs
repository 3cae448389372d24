using SwfLibrary.Types;

namespace SwfLibrary.Utils
{
    /// <summary>
    /// Avoid Capacity errors when working with large files.
    /// </summary>
    internal class Capacity
    {
        /// <summary>
        /// Caps a count at int.MaxValue so it can be used as a collection capacity without turning
        /// negative.
        /// </summary>
        public static int Max(uint count)
        {
            return (count > int.MaxValue ? int.MaxValue :(int) count);
        }

        public static int Max(U30 count)
        {
            return Max((uint) count);
        }
    }
}
