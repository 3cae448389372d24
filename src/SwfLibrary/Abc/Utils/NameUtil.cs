/*
 * Turns multiname entries into readable text, using the string and namespace tables of the given
 * Abc46. The index overloads look up the multiname table and pass the entry to the main overload,
 * which picks a format by kind. GetName and GetKindWord supply the name text and the namespace
 * kind word.
 */
using SwfLibrary.Abc.Constants;
using SwfLibrary.Types;

namespace SwfLibrary.Abc.Utils
{
    public class NameUtil
    {
        /// <summary>
        /// A QName prints as kind::namespace::name, without the namespace part when it is empty,
        /// e.g. public::upp::UPPReplace or public::writeInt. Other kinds print their name alone,
        /// or * where they have none.
        /// </summary>
        public static string ResolveMultiname(Abc46 abc, MultinameInfo multiname)
        {
            var strings = abc.ConstantPool.StringTable;
            switch ((MultinameInfo.Kinds) multiname.Kind)
            {
                case MultinameInfo.Kinds.QName:
                case MultinameInfo.Kinds.QNameA:
                    // For a QName, Data[0] is the namespace index and Data[1] the name index.
                    var ns = abc.ConstantPool.NamespaceTable[(int) multiname.Data[0]];
                    var nsName = strings[(int) ns.Name].ToString();
                    // A PackageNamespace whose name is "a.b" gives the prefix "public::a.b::";
                    // with an empty namespace name the prefix is just "public::".
                    var prefix = GetKindWord(ns.Kind) + "::" + (nsName.Length > 0 ? nsName + "::" : string.Empty);
                    return prefix + GetName(abc, multiname.Data[1]);
                case MultinameInfo.Kinds.RTQName:
                case MultinameInfo.Kinds.RTQNameA:
                case MultinameInfo.Kinds.Multiname:
                case MultinameInfo.Kinds.MultinameA:
                    // For these kinds Data[0] is the name index; a namespace or namespace set that
                    // follows is not printed.
                    return GetName(abc, multiname.Data[0]);
                case MultinameInfo.Kinds.TypeName:
                    // A TypeName prints only its base multiname, reached by index through the U30
                    // overload; its parameters are not printed.
                    return ResolveMultiname(abc, multiname.Data[0]);
                default:
                    // RTQNameL, RTQNameLA, MultinameL and MultinameLA store no name, so they print
                    // as "*".
                    return "*";
            }
        }

        public static string ResolveMultiname(Abc46 abc, int index)
        {
            return ResolveMultiname(abc, abc.ConstantPool.MultinameTable[index]);
        }

        public static string ResolveMultiname(Abc46 abc, U30 index)
        {
            return ResolveMultiname(abc, (int) index);
        }

        private static string GetName(Abc46 abc, U30 index)
        {
            // Index 0 prints as "*" rather than the pool's empty placeholder string.
            return index.Value == 0 ? "*" : abc.ConstantPool.StringTable[(int) index].ToString();
        }

        private static string GetKindWord(byte kind)
        {
            switch (kind)
            {
                case NamespaceInfo.PackageNamespace:
                    return "public";
                case NamespaceInfo.PackageInternalNs:
                    return "internal";
                case NamespaceInfo.PrivateNs:
                    return "private";
                case NamespaceInfo.ProtectedNamespace:
                    return "protected";
                case NamespaceInfo.StaticProtectedNs:
                    // StaticProtectedNs prints as "static".
                    return "static";
                case NamespaceInfo.ExplicitNamespace:
                    return "explicit";
                case NamespaceInfo.Namespace:
                    return "namespace";
                default:
                    return "*";
            }
        }
    }
}
