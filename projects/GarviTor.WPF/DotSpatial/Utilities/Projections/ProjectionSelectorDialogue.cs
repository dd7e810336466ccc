/*
 * Shows a modal dialog for picking a projection system and zone, then hands the picks back through
 * out parameters and returns true only when OK was pressed. The view model is built first, and the
 * window is created and shown on the application's UI thread.
 */
using System.Windows;
using GarviTor.DotSpatial.Utilities.Projections.Views;
using GarviTor.DotSpatial.Utilities.Projections.ViewModels;

namespace GarviTor.DotSpatial.Utilities.Projections
{
    public static class ProjectionSelectorDialogue
    {
        public static bool Show(Style buttonStyle, string initialProjection, string initialZone,
            out string selectedProjection, out string selectedZone)
        {
			var projectionSelectorVM = new ProjectionSelectorViewModel(buttonStyle, initialProjection, initialZone);

            // Dispatcher.Invoke blocks until the dialog closes, so the values read below are
            // final; closing the window without OK leaves Result at its default of false.
            Application.Current.Dispatcher.Invoke(()=>
            {
                var projectionSelectorView = new ProjectionSelectorView
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    DataContext = projectionSelectorVM,
                    ShowInTaskbar = false
                };

                projectionSelectorView.ShowDialog();
                projectionSelectorView.Close();
            });

			selectedProjection = projectionSelectorVM.SelectedProjection;
            selectedZone = projectionSelectorVM.SelectedZone;

            return projectionSelectorVM.Result;
        }
	}
}
