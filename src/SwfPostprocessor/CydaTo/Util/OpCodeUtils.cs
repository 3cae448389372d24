/*
 * Caches the name of every Translation.Op value so that opcode text comes from a dictionary
 * lookup. Init must run before GetStringForOp, and running it again replaces the cache.
 */
using System;
using System.Collections.Generic;

namespace SwfPostprocessor.CydaTo.Util
{
    public class OpCodeUtils
    {
        private static Dictionary<Translation.Op, string> _stringOpDict;

        public static void Init()
        {
            _stringOpDict = new Dictionary<Translation.Op, string>();
            foreach (var value in Enum.GetValues(typeof(Translation.Op)))
            {
                _stringOpDict.Add((Translation.Op)value, Enum.GetName(typeof(Translation.Op), value));
            }
        }

        public static string GetStringForOp(Translation.Op op)
        {
            // An op with no entry in the cache throws KeyNotFoundException.
            return _stringOpDict[op];
        }
    }
}
