using System.Windows;
using System.Windows.Controls;

namespace GarviTor.WPF.LiveCharts.Views
{
	/// <summary>
	/// Interaction logic for GraphsViewUserControl.xaml
	/// </summary>
	public partial class GraphsViewUserControl : UserControl
	{
		/// <summary>
		/// User control whose layout is defined in GraphsViewUserControl.xaml.
		/// </summary>
		public GraphsViewUserControl()
		{
			InitializeComponent();
		}
	}
}
