/*
 * A single AVM2 instruction in an instruction list: its opcode, printable name and operands. The
 * operand types given at construction decide how ReadParameters decodes bytes. WriteParameters
 * encodes the operands again by their runtime type. Helper queries give the stack effect, the
 * register a command reads, and whether control leaves the straight line.
 */
using System.Collections.Generic;
using System.IO;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Translation;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.InstructionList
{
    /// <summary>
    /// One AVM2 instruction. Parameters hold the operands as read: a u8 as byte, a u30 or UInt as
    /// U30, an s24 as S24; the disassembler puts a branch's target label id in place of its S24.
    /// </summary>
    public class Avm2Command : InstructionListItem
    {
        public byte OpCode;
        public string StringRepresentation;
        public List<object> Parameters = new List<object>();
        /// <summary>
        /// The order and kind of operands to decode. The one-argument constructor leaves it empty,
        /// so such a command reads no bytes.
        /// </summary>
        private readonly ParameterType[] _parameterTypes;

        public Avm2Command(Op op) : this(op, 0)
        {
        }

        public Avm2Command(Op op, int parameterCount, params ParameterType[] parameterTypes)
        {
            OpCode = (byte) op;
            StringRepresentation = OpCodeUtils.GetStringForOp(op);
            _parameterTypes = parameterTypes;
        }

        public Op OpCodeAsEnum
        {
            get { return (Op) OpCode; }
        }

        /// <summary>
        /// The same op and operand types, with no operands.
        /// </summary>
        public Avm2Command Clone()
        {
            // The operand type array is shared with the copy; it is never changed after
            // construction. The copy's Parameters is empty until it is filled or read.
            return new Avm2Command(OpCodeAsEnum, _parameterTypes.Length, _parameterTypes);
        }

        /// <summary>
        /// Reads the operands that start at address and returns how many bytes they took.
        /// </summary>
        public uint ReadParameters(byte[] code, uint address)
        {
            // The stream starts at address, so its Position counts only operand bytes. A pushbyte
            // operand gives 1.
            var input = new BinaryReader(new MemoryStream(code, (int) address, code.Length - (int) address));
            foreach (var parameterType in _parameterTypes)
            {
                switch (parameterType)
                {
                    case ParameterType.U8:
                        // Stored as byte so that WriteParameters writes it back as one byte.
                        Parameters.Add(input.ReadByte());
                        break;
                    case ParameterType.U30:
                    case ParameterType.UInt:
                        // A UInt index has the same variable-length form as a u30, so both come
                        // back as U30.
                        Parameters.Add(Primitives.ReadU30(input));
                        break;
                    case ParameterType.S24:
                        Parameters.Add(Primitives.ReadS24(input));
                        break;
                    // The lookupswitch layout: the default offset, the case count, then count + 1
                    // case offsets, since the loop runs to the count inclusive. A count of 2
                    // leaves five entries in Parameters.
                    case ParameterType.Dynamic:
                        Parameters.Add(Primitives.ReadS24(input));
                        var caseCount = Primitives.ReadU30(input);
                        Parameters.Add(caseCount);
                        for (var i = 0; i <= caseCount.Value; i++)
                        {
                            Parameters.Add(Primitives.ReadS24(input));
                        }
                        break;
                }
            }
            return (uint) input.BaseStream.Position;
        }

        /// <summary>
        /// Writes the operands in the form they were read in.
        /// </summary>
        public void WriteParameters(BinaryWriter output)
        {
            foreach (var parameter in Parameters)
            {
                // The operand's runtime type picks the encoding, so every value must still be a
                // boxed byte, U30 or S24.
                if (parameter is byte)
                {
                    output.Write((byte) parameter);
                }
                else if (parameter is U30)
                {
                    Primitives.WriteU30(output, (U30) parameter);
                }
                else
                {
                    // Anything else is unboxed as S24. A label id string left in place of a branch
                    // offset throws InvalidCastException here.
                    Primitives.WriteS24(output, ((S24) parameter).Value);
                }
            }
        }

        private int GetParameter(int index)
        {
            // The operand must be a boxed U30; it is unboxed first, then converted to int.
            return (int) (U30) Parameters[index];
        }

        /// <summary>
        /// The net change of the operand stack. Runtime name parts are not counted, since the
        /// command has no abc to look its multiname up in.
        /// </summary>
        public int GetStackDelta()
        {
            switch (OpCodeAsEnum)
            {
                case Op.PushNull:
                case Op.PushUndefined:
                case Op.PushByte:
                case Op.PushShort:
                case Op.PushTrue:
                case Op.PushFalse:
                case Op.PushNaN:
                case Op.Dup:
                case Op.PushString:
                case Op.PushInt:
                case Op.PushUInt:
                case Op.PushDouble:
                case Op.PushNamespace:
                case Op.HasNext2:
                case Op.NewFunction:
                case Op.NewActivation:
                case Op.NewCatch:
                case Op.FindPropertyStrict:
                case Op.FindProperty:
                case Op.GetLex:
                case Op.GetLocal:
                case Op.GetGlobalScope:
                case Op.GetScopeObject:
                case Op.GetGlobalSlot:
                case Op.GetLocal0:
                case Op.GetLocal1:
                case Op.GetLocal2:
                case Op.GetLocal3:
                    // Each pushes one value and pops none; hasnext2 takes its inputs from
                    // registers, not the stack.
                    return 1;
                case Op.Throw:
                case Op.DefaultXmlNamespaceLate:
                case Op.IfTrue:
                case Op.IfFalse:
                case Op.LookupSwitch:
                case Op.PushWith:
                case Op.NextName:
                case Op.HasNext:
                case Op.NextValue:
                case Op.Pop:
                case Op.PushScope:
                case Op.ReturnValue:
                case Op.SetLocal:
                case Op.SetGlobalSlot:
                case Op.AsTypeLate:
                case Op.Add:
                case Op.Subtract:
                case Op.Multiply:
                case Op.Divide:
                case Op.Modulo:
                case Op.LeftShift:
                case Op.RightShift:
                case Op.UnsignedRightShift:
                case Op.BitAnd:
                case Op.BitOr:
                case Op.BitXor:
                case Op.Equals:
                case Op.StrictEquals:
                case Op.LessThan:
                case Op.LessEquals:
                case Op.GreaterThan:
                case Op.GreaterEquals:
                case Op.InstanceOf:
                case Op.IsTypeLate:
                case Op.In:
                case Op.AddInt:
                case Op.SubtractInt:
                case Op.MultiplyInt:
                case Op.SetLocal0:
                case Op.SetLocal1:
                case Op.SetLocal2:
                case Op.SetLocal3:
                    // Net -1: binary operators pop two and push one, while branches, setlocal, pop
                    // and the like pop one.
                    return -1;
                case Op.SetSuper:
                case Op.IfNotLowerThan:
                case Op.IfNotLowerEqual:
                case Op.IfNotGreaterThan:
                case Op.IfNotGreaterEqual:
                case Op.IfEqual:
                case Op.IfNotEqual:
                case Op.IfLowerThan:
                case Op.IfLessEqual:
                case Op.IfGreaterThan:
                case Op.IfGreaterEqual:
                case Op.IfStrictEqual:
                case Op.IfStrictNotEqual:
                case Op.Si8:
                case Op.Si16:
                case Op.Si32:
                case Op.Sf32:
                case Op.Sf64:
                case Op.SetProperty:
                case Op.InitProperty:
                case Op.SetSlot:
                    // Pop two and push nothing: the two-operand branches, stores and property or
                    // slot sets.
                    return -2;
                case Op.Call:
                case Op.ConstructSuper:
                    // call pops the function, the receiver and n arguments, then pushes the
                    // result. That is -(n + 2) + 1, so two arguments give -3. constructsuper
                    // pushes nothing after popping n + 1.
                    return -(GetParameter(0) + 1);
                case Op.Construct:
                case Op.Applytype:
                    // Pops the object or base plus n values and pushes one result, for a net of
                    // -n.
                    return -GetParameter(0);
                case Op.CallMethod:
                case Op.CallStatic:
                case Op.CallSuper:
                case Op.CallProperty:
                case Op.CallPropertyLex:
                case Op.ConstructProperty:
                    // Operand 1 is the argument count. The receiver and n arguments are popped and
                    // one result is pushed, so the net is -n.
                    return -GetParameter(1);
                case Op.CallSuperVoid:
                case Op.CallPropertyVoid:
                    // The void forms push no result, so the net is one lower than their non-void
                    // ones.
                    return -(GetParameter(1) + 1);
                case Op.NewObject:
                    // Pops n name/value pairs and pushes the new object; 3 pairs give 1 - 6 = -5.
                    return 1 - 2 * GetParameter(0);
                case Op.NewArray:
                    return 1 - GetParameter(0);
                default:
                    // Unlisted opcodes count as 0, such as those that pop one value and push one.
                    return 0;
            }
        }

        /// <summary>
        /// The register a getlocal reads, -1 for any other command.
        /// </summary>
        public int GetLocal()
        {
            switch (OpCodeAsEnum)
            {
                case Op.GetLocal0:
                case Op.GetLocal1:
                case Op.GetLocal2:
                case Op.GetLocal3:
                    // Relies on getlocal_0 to getlocal_3 being consecutive opcodes; getlocal_2
                    // gives 2.
                    return OpCode - (byte) Op.GetLocal0;
                case Op.GetLocal:
                    return GetParameter(0);
                default:
                    return -1;
            }
        }

        public bool IsGetLocal()
        {
            return GetLocal() != -1;
        }

        public bool IsReturn()
        {
            return OpCodeAsEnum == Op.ReturnVoid || OpCodeAsEnum == Op.ReturnValue;
        }

        /// <summary>
        /// Jumps, conditional branches and returns: the commands after which the next one is not
        /// simply the following one.
        /// </summary>
        public bool IsBranchInstruction()
        {
            // Covers the opcodes from ifnlt to ifstrictne, a range that in AVM2 numbering also
            // holds jump. lookupswitch and throw lie outside it and give false.
            return IsReturn() || (OpCode >= (byte) Op.IfNotLowerThan && OpCode <= (byte) Op.IfStrictNotEqual);
        }
    }
}
