/*
 * Writes each log message to the console on its own line, whatever its level.
 */
using System;

namespace SwfPostprocessor.CydaTo.Util
{
    public class OutputLogger
    {
        public static void Log(string message, Loglevel level)
        {
            Console.WriteLine(message);
        }

        public enum Loglevel
        {
            Info, Error
        }
    }
}
