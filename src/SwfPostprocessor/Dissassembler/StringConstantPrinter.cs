using System.IO;
using System.Text;
using SwfLibrary;

namespace SwfPostprocessor.Dissassembler
{
    /// <summary>
    /// Writes the string table of every DoAbc block, one string a line after its index.
    /// </summary>
    public class StringConstantPrinter
    {
        public StringConstantPrinter(SwfFormat swf, Stream output)
        {
            var writer = new StreamWriter(output, new UTF8Encoding(false));
            foreach (var doAbc in swf.GetAbcs())
            {
                var strings = doAbc.Abc.ConstantPool.StringTable;
                // Entry 0 is the format's implicit one, not a string of the file.
                for (var i = 1; i < strings.Count; i++)
                {
                    writer.WriteLine("{0} : {1}", i, strings[i]);
                }
            }
            writer.Flush();
        }
    }
}
