namespace SwfPostprocessor.CydaTo.Util
{
    /// <summary>
    /// Which boundary of an exception handler a marker stands for.
    /// </summary>
    public enum AsExceptionInfoMarkerType
    {
        From,
        To,
        Target
    }
}
