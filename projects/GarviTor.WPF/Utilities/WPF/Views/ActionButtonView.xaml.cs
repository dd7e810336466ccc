/*
 * Code-behind for a XAML-defined user control; its constructor only loads the markup.
 */
using System.Windows.Controls;

namespace GarviTor.Utilities.WPF.Views
{
    // Interaction logic for ActionButtonView.xaml
    public partial class ActionButtonView : UserControl
    {
        public ActionButtonView()
        {
            InitializeComponent();
        }
    }
}
