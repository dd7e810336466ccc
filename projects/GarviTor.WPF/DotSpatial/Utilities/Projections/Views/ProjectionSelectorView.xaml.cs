/*
 * Hosts the projection selector window and exposes its Close method through ICloseable so the view
 * model can close it.
 */
using System.Windows;
using GarviTor.WPF.MVVMBasics;

namespace GarviTor.DotSpatial.Utilities.Projections.Views
{
    /// <summary>
    /// Interaction logic for ProjectionSelectorView.xaml
    /// </summary>
    public partial class ProjectionSelectorView : Window, ICloseable
    {
        public ProjectionSelectorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Explicit implementation that forwards to Window.Close.
        /// </summary>
        void ICloseable.Close()
        {
            Close();
        }
    }
}
