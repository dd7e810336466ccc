using System.Windows.Controls;

namespace GarviTor.Utilities.WPF.Views
{
    /// <summary>
    /// Interaction logic for TwoButtonPanelView.xaml
    /// </summary>
    public partial class TwoButtonPanelView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; this code-behind holds no other logic.
        /// </summary>
        public TwoButtonPanelView()
        {
            InitializeComponent();
        }
    }
}
