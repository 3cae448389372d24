using System;
using System.IO;

namespace SwfPostprocessor.Tests
{
    /// <summary>
    /// Runs Program.Main as the command line does, with the console captured.
    /// </summary>
    public static class ProgramRunner
    {
        public static int Run(out string output, params string[] args)
        {
            var console = Console.Out;
            var error = Console.Error;
            var captured = new StringWriter();
            Console.SetOut(captured);
            Console.SetError(captured);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                Console.SetError(error);
                output = captured.ToString();
            }
        }

        /// <summary>
        /// A new empty folder for one test's files.
        /// </summary>
        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "swfpp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
