using System.Windows;

namespace GarviTor.Views.ScriptInstaller
{
    /// <summary>
    /// Interaction logic for InstallerMainView.xaml
    /// </summary>
    public partial class InstallerMainView : Window
    {
        /// <summary>
        /// Constructing this window starts the install, because its DataContext creates the view
        /// model.
        /// </summary>
        public InstallerMainView()
        {
            InitializeComponent();
        }
    }
}
