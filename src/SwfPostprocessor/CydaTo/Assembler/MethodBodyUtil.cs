using System;
using SwfLibrary.Abc;
using SwfLibrary.Abc.Traits;
using SwfLibrary.Abc.Utils;
using SwfLibrary.Utils;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Assembler
{
	public class MethodBodyUtil
	{
		/// <summary>
		/// Prints nothing when the method body cannot be found among any script's traits.
		/// </summary>
		public static void ReverseLookup(DisassembledMethodBody dmb, bool printInstructions)
		{
			var name = GetMethodBodyName(dmb);
			if (name == null)
				return;

			Console.WriteLine(name);
			if (printInstructions)
			{
				InstructionListPrinter.Print(dmb.InstructionListItems, dmb.Abc);
			}
		}

		public static string GetMethodBodyName(DisassembledMethodBody dmb)
		{
			string methodName = null;
			foreach (var script in dmb.Abc.ScriptInfos)
			{
				methodName = RecurseTraits(script, dmb.Abc, dmb.Body.Method.Value, string.Empty);
				if (methodName != null)
					break;
			}

			return methodName;
		}
		
		/// <summary>
		/// Returns the class-qualified name built up in prefix, or null when the method index is
		/// not found below this object.
		/// </summary>
		private static string RecurseTraits(IHasTraits traitsObject, Abc46 abc, uint methodIndex, string prefix)
		{
			foreach (var t in traitsObject.Traits)
			{
				// RECURSE CLASS
				if (t.Body is TraitClass)
				{
					var body = (TraitClass)t.Body;
					var classInfo = abc.Classes[(int)body.ClassI];
					var instanceInfo = abc.Instances[(int)body.ClassI];
					// The class name is prefixed for this class only, so a later class does not carry
					// the earlier class names.
					var name = prefix + NameUtil.ResolveMultiname(abc, instanceInfo.Name);
					{
						uint method = classInfo.CInit.Value;
						if (method == methodIndex)
						{
							return name + "cinit";
						}					
					}												
					{
						uint method = instanceInfo.IInit.Value;
						if (method == methodIndex)
						{
							return name + "iinit";
						}					
					}
					
					var classTrait = RecurseTraits(classInfo, abc, methodIndex, name);
					if (classTrait != null)
					{
						// The nested result already starts with the class name.
						return classTrait;
					}
					var instanceTrait = RecurseTraits(instanceInfo, abc, methodIndex, name);
					if (instanceTrait != null)
					{
						return instanceTrait;
					}

				}
				// recurses method
				else if (t.Body is TraitMethod)
				{
					var body = (TraitMethod) t.Body;
					uint method = body.Method.Value;
					if (method == methodIndex)
					{
						return prefix + NameUtil.ResolveMultiname(abc, t.Name);
					}
				}
			}

			return null;
		}

	}
}
