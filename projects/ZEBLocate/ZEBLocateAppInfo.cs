using GarviTor.WPF;

namespace GarviTor.ZEB.ZEBLocate
{
    /// <summary>
    /// Names ZEB Locate for GarviTorApp's exception log and its dialogues.
    /// </summary>
    public class ZEBLocateAppInfo : GarviTorWindowsAppInfo
    {
        public override string ApplicationScreenTitle => ZEBLocateApplicationInfo.ApplicationTitle;
        public override string ApplicationFolderPaths => ZEBLocateApplicationInfo.ApplicationTitle;
        public override string ExceptionLogPrefix => ZEBLocateApplicationInfo.ApplicationTitle;
        public override string DialogueTitle => ZEBLocateApplicationInfo.ApplicationTitle;
    }
}
