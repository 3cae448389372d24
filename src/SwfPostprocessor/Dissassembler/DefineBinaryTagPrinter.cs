using System;
using SwfLibrary;
using SwfLibrary.Types.Tags;
using SwfPostprocessor.CydaTo;

namespace SwfPostprocessor.Dissassembler
{
    /// <summary>
    /// Prints each DefineBinaryData tag with its number in the file, its data length and the file
    /// it is a placeholder for, if any.
    /// </summary>
    public class DefineBinaryTagPrinter
    {
        public DefineBinaryTagPrinter(SwfFormat swf)
        {
            for (var i = 0; i < swf.Tags.Count; i++)
            {
                var binary = swf.Tags[i].Body as DefineBinaryData;
                if (binary == null)
                {
                    continue;
                }
                var path = DefineBinaryTagReplacer.GetPlaceholderPath(binary);
                Console.WriteLine("DefineBinaryData tag {0} : {1} bytes{2}", i, binary.Data.Length,
                    path == null ? string.Empty : " placeholder for " + path);
            }
        }
    }
}
