/*
 * A window exposed through ICloseable, whose explicit Close forwards to the Window's own Close so
 * that code holding only the interface can shut it.
 */
namespace GarviTor.DotSpatial.Utilities.Projections.Views
{
    using GarviTor.WPF.MVVMBasics;
    using System.Windows;

    public partial class ProjectionSelectorView : Window, ICloseable
    {
        public ProjectionSelectorView()
        {
            this.InitializeComponent();
        }

        void ICloseable.Close()
        {
            this.Close();
        }
    }
}
