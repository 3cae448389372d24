namespace SwfPostprocessor.CydaTo
{
    /// <summary>
    /// Which modifier CompilerUnity runs each method body through; -mnew names New, the default.
    /// </summary>
    public enum ModifierMode
    {
        New
    }
}
