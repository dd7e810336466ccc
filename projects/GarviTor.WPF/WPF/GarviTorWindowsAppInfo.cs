namespace GarviTor.WPF
{
    /// <summary>
    /// GarviTorApp builds the exception log path from ApplicationFolderPaths and
    /// ExceptionLogPrefix.
    /// </summary>
    public abstract class GarviTorWindowsAppInfo
    {
        public abstract string ApplicationScreenTitle { get; }
        public abstract string ApplicationFolderPaths { get; }
        public abstract string ExceptionLogPrefix { get; }
        public abstract string DialogueTitle { get; }
    }
}
