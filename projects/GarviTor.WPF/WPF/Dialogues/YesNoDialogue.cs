using GarviTor.WPF.Dialogues.ViewModels;
using GarviTor.WPF.Dialogues.Views;
using System.Windows;

namespace GarviTor.WPF.Dialogues
{
    public static class YesNoDialogue
    {
        /// <summary>
        /// Shows a dialogue box in the style given with a message and title, in addition to Yes and No buttons.
        /// </summary>
        /// <param name="message">The message to show</param>
        /// <param name="title">The title</param>
        /// <param name="buttonStyle">The button style to use</param>
        /// <returns>True if the YesButton was pressed, false otherwise</returns>
        /// <seealso cref="ViewModels.YesNoDialogueViewModel"/>
        public static bool Show(string message, string title, Style buttonStyle)
        {
            // Created outside the dispatcher call so Result can be read after Invoke returns.
            return Show(new YesNoDialogueViewModel(message, title, buttonStyle));
        }

        internal static bool Show(YesNoDialogueViewModel dialogueVM)
        {
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                var window = new YesNoDialogueView
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    DataContext = dialogueVM,
                    ShowInTaskbar = false
                };
                // Blocks until the window closes; the view sets Result on the shared view model.
                window.ShowDialog();
                window.Close();
            }));

            // Closing the window without pressing Yes leaves Result at the view model's default.
            return dialogueVM.Result;
        }
    }
}
