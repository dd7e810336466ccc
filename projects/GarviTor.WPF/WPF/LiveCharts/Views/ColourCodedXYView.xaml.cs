using System.Windows;
using System.Windows.Controls;

namespace GarviTor.WPF.LiveCharts.Views
{
	/// <summary>
	/// Interaction logic for ColourCodedXYView.xaml
	/// </summary>
	public partial class ColourCodedXYView : Window
	{
		/// <summary>
		/// Window whose layout is defined in ColourCodedXYView.xaml.
		/// </summary>
		public ColourCodedXYView()
		{
			InitializeComponent();
		}
	}
}
