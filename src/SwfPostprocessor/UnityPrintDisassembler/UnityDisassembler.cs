/*
 * Prints a SWF's ABC blocks to the console. For each DoAbc tag it first writes one declaration
 * line for each class reached through script traits, then collects the library's pretty-printed
 * text for that ABC. The collected text is printed once, at the end, so all class lines appear
 * before the "AbcTags [" block. The static _depth is reset on every DisassembleSwf call and raised
 * once per run, so the block indent is one space.
 */
using System;
using System.Linq;
using System.Text;
using SwfLibrary;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Traits;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Types.Tags;

namespace SwfPostprocessor.UnityPrintDisassembler
{
    public class UnityDisassembler
    {
        /// <summary>
        /// Static, so every instance shares it; DisassembleSwf resets it before each run.
        /// </summary>
        private static int _depth = 0;

        public void DisassembleSwf(SwfFormat swfFormat)
        {
            _depth = 0;
            string text = DisassembleDoAbcs(swfFormat);
            Console.WriteLine(text);
        }

        /// <summary>
        /// Returns depth spaces. Depth is expected to be zero or more, because the loop stops only
        /// when the counter reaches exactly 0.
        /// </summary>
        private static string GetIndentForLineDepth(int depth)
        {
            var sb = new StringBuilder();

            for (int i = depth; i != 0; i--)
            {
                sb.Append(" ");
            }

            return sb.ToString();
        }

        private static string DisassembleDoAbcs(SwfFormat swfFormat)
        {
            _depth++;
            string indent = GetIndentForLineDepth(_depth);
            StringBuilder text = new StringBuilder();
            text.AppendFormat("{0} AbcTags [\n", indent);
            // Select is lazy, so each DisassembleAbc call, with its console output, runs during
            // this loop while the text is still being built.
            foreach (var abcItem in swfFormat.GetAbcs().Select(doAbcTag => DisassembleAbc(doAbcTag.Abc)))
            {
                text.AppendFormat("{0}", abcItem);
            }
            // AppendLine adds its own newline after "]\n", which leaves a blank line at the end.
            text.AppendLine("]\n");
            return text.ToString();
        }

        private static string DisassembleAbc(Abc46 abc)
        {
            PrintScriptInfos(abc);
            return abc.GetPrettyString(true, " ");
        }

        private static void PrintScriptInfos(Abc46 abc)
        {
            // The trait count is read once into i, and the loop walks j from 0 up to it.
            for (int i = abc.ScriptInfos.Count, j = 0; j < i; j++)
            {
                ScriptInfo scriptInfo = abc.ScriptInfos[j];
                PrintTraits(scriptInfo, abc);
            }
        }

        private static void PrintTraits(SwfLibrary.Utils.IHasTraits traitsHolder, Abc46 abc)
        {

            for (int i = traitsHolder.Traits.Count, j = 0; j < i; j++)
            {
                TraitInfo trait = traitsHolder.Traits[j];
                PrintTraitBody(trait, abc);
            }
        }

        /// <summary>
        /// Only class traits are followed; traits of any other kind are passed over without output.
        /// </summary>
        private static void PrintTraitBody(TraitInfo traitInfo, Abc46 abc)
        {
            if (traitInfo.Body is TraitClass)
            {
                PrintTraitClass(traitInfo.Body as TraitClass, abc);
            }
        }

        /// <summary>
        /// ClassI indexes both the Classes and the Instances tables, which run in parallel in an
        /// ABC file. After the declaration line, the ClassInfo's own traits are walked, so class
        /// traits found there are printed as well.
        /// </summary>
        private static void PrintTraitClass(TraitClass traitClass, Abc46 abc)
        {
            ClassInfo clazz = abc.Classes[(int)traitClass.ClassI];
            InstanceInfo instanceInfo = abc.Instances[(int)traitClass.ClassI];

            string def = PrintClassDefinition(instanceInfo, abc);
            Console.WriteLine(def);

            PrintTraits(clazz, abc);
        }

        /// <summary>
        /// Builds "[modifiers] Name extends Super [implements A, B]". For example, flags with final
        /// and sealed set give "final class Foo extends Bar " when there are no interfaces.
        /// </summary>
        private static string PrintClassDefinition(InstanceInfo instanceInfo, Abc46 abc)
        {
            var classDefinition = string.Empty;

            classDefinition = GetClassDefinitionTraits(instanceInfo, classDefinition);

            classDefinition += NameUtil.ResolveMultiname(abc, instanceInfo.Name) + " extends " + NameUtil.ResolveMultiname(abc, instanceInfo.SuperName) + " ";

            classDefinition = GetClassDefinitionInterfaces(instanceInfo, classDefinition, abc);

            return classDefinition;
        }

        private static string GetClassDefinitionTraits(InstanceInfo instanceInfo, string classDefinition)
        {
            // An interface gets only the "interface " keyword; the final and dynamic checks apply
            // to classes alone.
            if ((instanceInfo.Flags & InstanceInfo.FLAG_interface) != 0)
            {
                classDefinition += "interface ";
            }
            else
            {
                if ((instanceInfo.Flags & InstanceInfo.FLAG_final) != 0)
                {
                    classDefinition += "final ";
                }
                // A class is marked dynamic when its sealed flag is clear.
                if ((instanceInfo.Flags & InstanceInfo.FLAG_sealed) == 0)
                {
                    classDefinition += "dynamic ";
                }
                classDefinition += "class ";
            }
            return classDefinition;
        }

        private static string GetClassDefinitionInterfaces(InstanceInfo instanceInfo, string classDefinition, Abc46 abc)
        {
            if (instanceInfo.Interfaces.Count > 0)
            {
                classDefinition += "implements ";
                // Adds ", " after every name except the last, so two interfaces give "implements
                // A, B".
                for (int i = instanceInfo.Interfaces.Count, j = 0; j < i; j++)
                {
                    classDefinition += NameUtil.ResolveMultiname(abc, instanceInfo.Interfaces[j]);
                    if (j != i - 1)
                    {
                        classDefinition += ", ";
                    }
                }
            }
            return classDefinition;
        }
    }
}
