namespace DataMatrixGenerator.Gui
{
    /// <summary>
    /// Category of a message shown to the user, from Info to Success.
    /// </summary>
    public enum AppMessageKind
    {
        Info,
        Warning,
        Error,
        Question,
        Success
    }
}
