/*
 * Code-behind for a XAML-defined user control; its constructor only loads the markup.
 */
using System.Windows.Controls;

namespace GarviTor.Utilities.WPF.Views
{
    // Interaction logic for InformationPanelView.xaml
    public partial class InformationPanelView : UserControl
    {
        public InformationPanelView()
        {
            InitializeComponent();
        }
    }
}
