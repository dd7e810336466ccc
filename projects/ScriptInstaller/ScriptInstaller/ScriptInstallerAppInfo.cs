/*
 * Gives the fixed screen and dialogue titles, folder name and log prefix that the shared WPF app
 * base and dialogues read.
 */
using GarviTor.WPF;

namespace GarviTor.ScriptInstaller
{
    public class ScriptInstallerAppInfo : GarviTorWindowsAppInfo
    {
        public override string ApplicationScreenTitle => "Velnonor DrareRix";
        public override string ApplicationFolderPaths => "Script Installer";
        public override string ExceptionLogPrefix => "Script Installer";
        public override string DialogueTitle => "Velnonor DrareRix";
    }
}
