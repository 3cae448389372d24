/*
 * Program entry point: it first initializes static op-code and translation tables, then picks a
 * run mode from the arguments and runs it. Exceptions are turned into exit codes: -1 for I/O
 * errors, -2 for anything else, with a stack trace. On success it prints the elapsed time and
 * returns 0.
 */
using System;
using System.IO;

using SwfLibrary;
using SwfPostprocessor.Configuration;
using SwfPostprocessor.CydaTo;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // Elapsed time is printed as whole seconds and milliseconds.
            var start = DateTime.Now;

            // This runs outside the try block, so a failure here is not turned into an error code.
            InitUtils();

            try {
                var runConfig = SwfPostProcessorRunConfigurationBase.GetFromArgs(args);
                runConfig.Run();
            }
            catch (IOException e) {
                Console.Error.WriteLine("ERROR: {0}", e.Message);
                return -1;
            }
            catch (Exception e) {
                Console.Error.WriteLine("ERROR: {0}", e.Message); 
                Console.Error.WriteLine("Stacktrace: {0}", e.StackTrace);
                return -2;
            }
            var end = DateTime.Now;
            var time = end - start;
            // Whole seconds plus the millisecond part. For example, 2.5 seconds prints "2sec
            // 500ms".
            Console.WriteLine("Done : Total: {0}sec {1}ms", (int)time.TotalSeconds, time.Milliseconds);
            return 0;
        }

        public static void InitUtils()
        {
            OpCodeUtils.Init();
            Translator.Init();
        }
    }
}
