namespace SwfLibrary.Types
{
    /// <summary>
    /// A signed 24 bit branch offset, always three bytes long.
    /// </summary>
    public struct S24
    {
        public int Value;

        public int Length
        {
            get { return 3; }
        }
    }
}
