namespace SwfLibrary.Types
{
    /// <summary>
    /// An unsigned 30 bit integer, stored in the bytecode in the variable length form.
    /// </summary>
    public struct U30
    {
        public uint Value;

        public static explicit operator U30(uint value)
        {
            return new U30 { Value = value };
        }

        public static explicit operator uint(U30 value)
        {
            return value.Value;
        }

        public static explicit operator int(U30 value)
        {
            return (int) value.Value;
        }

        public static U30 operator +(U30 left, U30 right)
        {
            return new U30 { Value = left.Value + right.Value };
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
