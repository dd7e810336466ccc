/*
 * Code-behind for a XAML-defined window; the constructor only loads its markup.
 */
using System.Windows;

namespace GarviTor.WPF.Views
{
    // Interaction logic for TextBoxView.xaml
    public partial class TextBoxView : Window
    {
        public TextBoxView()
        {
            InitializeComponent();
        }
    }
}
