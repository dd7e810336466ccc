using GarviTor.WPF;

namespace GarviTor.ZEB.ZEBLocate.Analysis
{
    /// <summary>
    /// Names ZEB Locate Analysis for GarviTorApp's exception log and its dialogues.
    /// </summary>
    public class ZEBLocateAnalysisAppInfo : GarviTorWindowsAppInfo
    {
        public override string ApplicationScreenTitle => ZEBLocateAnalysisApplicationInfo.ApplicationTitle;
        public override string ApplicationFolderPaths => ZEBLocateAnalysisApplicationInfo.ApplicationTitle;
        public override string ExceptionLogPrefix => ZEBLocateAnalysisApplicationInfo.ApplicationTitle;
        public override string DialogueTitle => ZEBLocateAnalysisApplicationInfo.ApplicationTitle;
    }
}
