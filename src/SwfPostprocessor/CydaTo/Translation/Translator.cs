/*
 * Builds a static catalogue of AVM2 instruction templates and turns opcode bytes into command
 * objects. Init first fills the list with one Avm2Command per supported Op, each carrying how many
 * operands it takes and how each operand is encoded. It then indexes every entry by its opcode
 * byte and by its string form. ToCommand reads only the byte index, so Init must have run before
 * any decoding. All state is static, so one Init serves every caller and every Translator
 * instance.
 */
using System;
using System.Collections.Generic;

using SwfPostprocessor.CydaTo.InstructionList;

namespace SwfPostprocessor.CydaTo.Translation
{
    /// <summary>
    /// Every member that does work is static; an instance carries no state of its own.
    /// </summary>
    public class Translator
    {
        #region Variables
        /// <summary>
        /// Master list of command templates in registration order. Both lookup tables are filled
        /// only from this list, so an Op not added here cannot be found through either table.
        /// </summary>
        private static readonly List<Avm2Command> Dictionary = new List<Avm2Command>();
        /// <summary>
        /// Indexed directly by the opcode byte; any slot whose byte no template claims stays null.
        /// </summary>
        private static readonly Avm2Command[] AccelTableOpByByte = new Avm2Command[0xFF];
        /// <summary>
        /// Maps each template's StringRepresentation to the template; 0xFF here is only the initial
        /// capacity, not a limit on entries.
        /// </summary>
        private static readonly Dictionary<string, Avm2Command> AccelTableOpByString = new Dictionary<string, Avm2Command>(0xFF);
        #endregion

        /// <summary>
        /// Instances hold nothing; use the static members.
        /// </summary>
        public Translator()
        {
        }

        /// <summary>
        /// Order matters: the lookup tables are built from the list, so building them first would
        /// leave both empty. A second call appends a second set of templates to the list, and both
        /// tables are repointed at the new instances because indexer assignment overwrites.
        /// </summary>
        public static void Init()
        {
            CreateCommandDictionary();
            CreateLookupTables();
        }

        /// <summary>
        /// Each key is written by indexer assignment rather than Dictionary.Add. So when two
        /// templates share an opcode or a string form, the later one in the list silently wins
        /// instead of throwing.
        /// </summary>
        private static void CreateLookupTables()
        {
            foreach (var cmd in Dictionary)
            {
                AccelTableOpByByte[cmd.OpCode] = cmd;
                AccelTableOpByString[cmd.StringRepresentation] = cmd;
            }
        }

        /// <summary>
        /// Each entry pairs an Op with the operands that follow its opcode byte in the bytecode.
        /// The number argument is the operand count, and the ParameterType values give each
        /// operand's encoding in stream order; in every entry here the count equals the number of
        /// types passed. An entry with only an Op takes no operands. The order of entries does not
        /// matter for decoding, since lookups go through the tables.
        /// </summary>
        private static void CreateCommandDictionary()
        {
            Dictionary.Add(new Avm2Command(Op.Li8));
            Dictionary.Add(new Avm2Command(Op.Li16));
            Dictionary.Add(new Avm2Command(Op.Li32));
            Dictionary.Add(new Avm2Command(Op.Lf32));
            Dictionary.Add(new Avm2Command(Op.Lf64));
            Dictionary.Add(new Avm2Command(Op.Si8));
            Dictionary.Add(new Avm2Command(Op.Si16));
            Dictionary.Add(new Avm2Command(Op.Si32));
            Dictionary.Add(new Avm2Command(Op.Sf32));
            Dictionary.Add(new Avm2Command(Op.Sf64));
            Dictionary.Add(new Avm2Command(Op.Sxi1));
            Dictionary.Add(new Avm2Command(Op.Sxi8));
            Dictionary.Add(new Avm2Command(Op.Sxi16));
            Dictionary.Add(new Avm2Command(Op.Bkpt));
            // U30 operands are AVM2's variable-length unsigned integers, seven payload bits per
            // byte over one to five bytes, so even a one-operand command has no fixed size.
            // Example: 200 is 128 + 72, so it is written as 0xC8 (72 with the continuation bit
            // set) followed by 0x01.
            Dictionary.Add(new Avm2Command(Op.Applytype, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.Add));
            Dictionary.Add(new Avm2Command(Op.AddInt));
            Dictionary.Add(new Avm2Command(Op.AsType, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.AsTypeLate));
            Dictionary.Add(new Avm2Command(Op.BitAnd));
            Dictionary.Add(new Avm2Command(Op.BitNot));
            Dictionary.Add(new Avm2Command(Op.BitOr));
            Dictionary.Add(new Avm2Command(Op.BitXor));
            Dictionary.Add(new Avm2Command(Op.Call, 1, ParameterType.U30));
            // Two-operand commands list their encodings in the order they appear in the stream;
            // here both are U30 values read one after the other.
            Dictionary.Add(new Avm2Command(Op.CallMethod, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CallProperty, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CallPropertyLex, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CallPropertyVoid, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CallStatic, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CallSuper, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CallSuperVoid, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.Checkfilter));
            Dictionary.Add(new Avm2Command(Op.Coerce, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.CoerceAny));
            Dictionary.Add(new Avm2Command(Op.CoerceString));
            Dictionary.Add(new Avm2Command(Op.Construct, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.ConstructProperty, 2, ParameterType.U30, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.ConstructSuper, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.ConvertToBoolean));
            Dictionary.Add(new Avm2Command(Op.ConvertToInt));
            Dictionary.Add(new Avm2Command(Op.ConvertToDouble));
            Dictionary.Add(new Avm2Command(Op.ConvertToObject));
            Dictionary.Add(new Avm2Command(Op.ConvertToUInt));
            Dictionary.Add(new Avm2Command(Op.ConvertToString));
            // The only four-operand entry, mixing single-byte U8 fields with U30 fields in the
            // order U8, U30, U8, U30.
            Dictionary.Add(new Avm2Command(Op.Debug, 4, ParameterType.U8, ParameterType.U30, ParameterType.U8, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.DebugFile, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.DebugLine, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.DecrementLocalInt, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.Decrement));
            Dictionary.Add(new Avm2Command(Op.DecrementInt));
            Dictionary.Add(new Avm2Command(Op.DeleteProperty, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.Divide));
            Dictionary.Add(new Avm2Command(Op.Dup));
            Dictionary.Add(new Avm2Command(Op.DefaultXmlNamespace, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.DefaultXmlNamespaceLate));
            Dictionary.Add(new Avm2Command(Op.Equals));
            Dictionary.Add(new Avm2Command(Op.EsccapeXmlAttribute));
            Dictionary.Add(new Avm2Command(Op.EsccapeElement));
            Dictionary.Add(new Avm2Command(Op.FindProperty, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.FindPropertyStrict, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GetDescendants, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GetGlobalScope));
            Dictionary.Add(new Avm2Command(Op.GetGlobalSlot, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GetLex, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GetLocal, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GetLocal0));
            Dictionary.Add(new Avm2Command(Op.GetLocal1));
            Dictionary.Add(new Avm2Command(Op.GetLocal2));
            Dictionary.Add(new Avm2Command(Op.GetLocal3));
            Dictionary.Add(new Avm2Command(Op.GetProperty, 1, ParameterType.U30));
            // U8 marks a single raw byte, unlike the variable-length U30 used by most commands.
            Dictionary.Add(new Avm2Command(Op.GetScopeObject, 1, ParameterType.U8));
            Dictionary.Add(new Avm2Command(Op.GetSlot, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GetSuper, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.GreaterEquals));
            Dictionary.Add(new Avm2Command(Op.GreaterThan));
            Dictionary.Add(new Avm2Command(Op.HasNext));
            // The only entry whose operands are typed UInt.
            Dictionary.Add(new Avm2Command(Op.HasNext2, 2, ParameterType.UInt, ParameterType.UInt));
            // S24 is a signed three-byte operand; each If entry and Jump take exactly one.
            // Example: bytes FF FF FF sign-extend to -1.
            Dictionary.Add(new Avm2Command(Op.IfEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfFalse, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfGreaterEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfGreaterThan, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfLessEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfLowerThan, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfNotGreaterEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfNotGreaterThan, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfNotLowerEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfNotLowerThan, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfNotEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfStrictEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfStrictNotEqual, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.IfTrue, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.In));
            Dictionary.Add(new Avm2Command(Op.DecrementLocal, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.IncrementLocal, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.IncrementLocalInt, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.Increment));
            Dictionary.Add(new Avm2Command(Op.IncrementInt));
            Dictionary.Add(new Avm2Command(Op.InitProperty, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.InstanceOf));
            Dictionary.Add(new Avm2Command(Op.IsType, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.IsTypeLate));
            Dictionary.Add(new Avm2Command(Op.Jump, 1, ParameterType.S24));
            Dictionary.Add(new Avm2Command(Op.Kill, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.Label));
            Dictionary.Add(new Avm2Command(Op.LessEquals));
            Dictionary.Add(new Avm2Command(Op.LessThan));
            // In AVM2, lookupswitch carries a default offset, a case count and then a
            // count-dependent number of offsets, so its operand length varies. It is the only
            // entry declared with a single Dynamic operand.
            Dictionary.Add(new Avm2Command(Op.LookupSwitch, 1, ParameterType.Dynamic));
            Dictionary.Add(new Avm2Command(Op.LeftShift));
            Dictionary.Add(new Avm2Command(Op.Modulo));
            Dictionary.Add(new Avm2Command(Op.Multiply));
            Dictionary.Add(new Avm2Command(Op.MultiplyInt));
            Dictionary.Add(new Avm2Command(Op.Negate));
            Dictionary.Add(new Avm2Command(Op.NegateInt));
            Dictionary.Add(new Avm2Command(Op.NewActivation));
            Dictionary.Add(new Avm2Command(Op.NewArray, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.NewCatch, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.NewClass, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.NewFunction, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.NewObject, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.NextName));
            Dictionary.Add(new Avm2Command(Op.NextValue));
            Dictionary.Add(new Avm2Command(Op.Nop));
            Dictionary.Add(new Avm2Command(Op.Not));
            Dictionary.Add(new Avm2Command(Op.Pop));
            Dictionary.Add(new Avm2Command(Op.PopScope));
            // PushByte takes one raw U8 byte, while PushShort, PushInt and the other constant
            // pushes here take a U30.
            Dictionary.Add(new Avm2Command(Op.PushByte, 1, ParameterType.U8));
            Dictionary.Add(new Avm2Command(Op.PushDouble, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.PushFalse));
            Dictionary.Add(new Avm2Command(Op.PushInt, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.PushNamespace, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.PushNaN));
            Dictionary.Add(new Avm2Command(Op.PushNull));
            Dictionary.Add(new Avm2Command(Op.PushScope));
            Dictionary.Add(new Avm2Command(Op.PushShort, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.PushString, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.PushTrue));
            Dictionary.Add(new Avm2Command(Op.PushUInt, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.PushUndefined));
            Dictionary.Add(new Avm2Command(Op.PushWith));
            Dictionary.Add(new Avm2Command(Op.ReturnValue));
            Dictionary.Add(new Avm2Command(Op.ReturnVoid));
            Dictionary.Add(new Avm2Command(Op.RightShift));
            Dictionary.Add(new Avm2Command(Op.SetLocal, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.SetLocal0));
            Dictionary.Add(new Avm2Command(Op.SetLocal1));
            Dictionary.Add(new Avm2Command(Op.SetLocal2));
            Dictionary.Add(new Avm2Command(Op.SetLocal3));
            Dictionary.Add(new Avm2Command(Op.SetGlobalSlot, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.SetProperty, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.SetSlot, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.SetSuper, 1, ParameterType.U30));
            Dictionary.Add(new Avm2Command(Op.StrictEquals));
            Dictionary.Add(new Avm2Command(Op.Subtract));
            Dictionary.Add(new Avm2Command(Op.SubtractInt));
            Dictionary.Add(new Avm2Command(Op.Swap));
            Dictionary.Add(new Avm2Command(Op.Throw));
            Dictionary.Add(new Avm2Command(Op.TypeOf));
            // The list ends here; an opcode byte not covered by one of these entries has no
            // template in either table.
            Dictionary.Add(new Avm2Command(Op.UnsignedRightShift));
        }

        /// <summary>
        /// Looks the byte up in the byte table and returns what Clone() gives for the registered
        /// template. Init must have run first. A byte with no registered template finds a null
        /// slot, so the Clone call throws NullReferenceException.
        /// </summary>
        public static Avm2Command ToCommand(byte opCode)
        {
            return AccelTableOpByByte[opCode].Clone();
        }
    }
}
