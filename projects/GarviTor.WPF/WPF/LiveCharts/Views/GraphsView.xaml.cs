using System.Windows;
using System.Windows.Controls;

namespace GarviTor.WPF.LiveCharts.Views
{
	/// <summary>
	/// Interaction logic for GraphsView.xaml
	/// </summary>
	public partial class GraphsView : Window
	{
		/// <summary>
		/// Window whose layout is defined in GraphsView.xaml.
		/// </summary>
		public GraphsView()
		{
			InitializeComponent();
		}
	}
}
