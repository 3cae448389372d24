using System;
using System.IO;
using System.Text;
using SwfLibrary;
using SwfLibrary.Types.Tags;

namespace SwfPostprocessor.CydaTo
{
    /// <summary>
    /// Fills each placeholder DefineBinaryData with the bytes of the file it names.
    /// </summary>
    public class DefineBinaryTagReplacer
    {
        private readonly SwfFormat _swf;

        public DefineBinaryTagReplacer(SwfFormat swf)
        {
            _swf = swf;
        }

        public void Replace()
        {
            for (var i = 0; i < _swf.Tags.Count; i++)
            {
                var binary = _swf.Tags[i].Body as DefineBinaryData;
                var path = GetPlaceholderPath(binary);
                if (path == null)
                {
                    continue;
                }
                binary.Data = File.ReadAllBytes(path);
                Console.WriteLine("DefineBinaryData tag {0} replaced with {1}", i, path);
            }
        }

        /// <summary>
        /// A placeholder's data, read as UTF-8 text, is the path of an existing file, relative to
        /// the working directory; null for any other tag or data.
        /// </summary>
        public static string GetPlaceholderPath(DefineBinaryData binary)
        {
            if (binary == null)
            {
                return null;
            }
            var path = Encoding.UTF8.GetString(binary.Data);
            return File.Exists(path) ? path : null;
        }
    }
}
