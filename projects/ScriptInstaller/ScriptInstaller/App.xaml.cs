using System.Windows;
using GarviTor.WPF.Styles;

namespace GarviTor.ScriptInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Passed to the base constructor. The view model creates its own instance, which returns
        /// the same fixed values.
        /// </summary>
        private static readonly ScriptInstallerAppInfo s_AppInfo = new ScriptInstallerAppInfo();

        public App() 
            : base(s_AppInfo)
        {
            // Optionally set the color scheme of the application which should match the viewer.
            SkinResourceDictionary.SelectedSkin = SkinResourceDictionary.Skin.VelnonorLight;
        }
    }
}
