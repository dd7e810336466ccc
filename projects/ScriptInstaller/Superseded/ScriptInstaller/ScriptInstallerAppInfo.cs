/*
 * Supplies the Script Installer's screen title, dialogue title, folder name and exception log
 * prefix by overriding GarviTorWindowsAppInfo's string properties with fixed text.
 */
using GarviTor.WPF;

namespace GarviTor.ScriptInstaller
{
    public class ScriptInstallerAppInfo : GarviTorWindowsAppInfo
    {
        public override string ApplicationScreenTitle
        {
            get { return "Velnonor Velreren Script Installer"; }
        }

        public override string ApplicationFolderPaths
        {
            get { return "Script Installer"; }
        }

        public override string ExceptionLogPrefix
        {
            get { return "Script Installer"; }
        }

        public override string DialogueTitle
        {
            get { return "Velnonor Velreren Script Installer"; }
        }
    }
}
