using GarviTor.WPF.Dialogues.ViewModels;
using GarviTor.WPF.Dialogues.Views;
using System.Collections.Generic;
using System.Windows;

namespace GarviTor.WPF.Dialogues
{
    public static class ComboBoxDialogue
    {
        /// <summary>
        /// Shows a dialogue box in the style given with a message, title, combo box selections in addition to Ok and Cancel buttons.
        /// </summary>
        /// <param name="message">The message to show</param>
        /// <param name="title">The title</param>
        /// <param name="buttonStyle">The button style to use</param>
        /// <param name="options">The options in the combo box.</param>
        /// <param name="initialSelection">The initial selection</param>
        /// <param name="selectedText">The selected text</param>
        /// <returns>True if the OK button was pressed, false otherwise</returns>
        /// <seealso cref="ViewModels.YesNoDialogueViewModel"/>
        public static bool Show(string message, string title, Style buttonStyle, List<string> options, string initialSelection, out string selectedText)
        {
            // The view model holds the options list as passed in, and it is created outside the
            // dispatcher call so its values can still be read after Invoke returns.
            var dialogueVM = new ComboBoxDialogueViewModel(message, title, buttonStyle, options, initialSelection);
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                var window = new ComboBoxDialogueView
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    DataContext = dialogueVM,
                    ShowInTaskbar = false
                };
                // Blocks the UI thread's caller until OK, Cancel or the window is closed.
                window.ShowDialog();
                window.Close();
            }));
            // SelectedText is assigned whatever the result, so callers must test the return value
            // before trusting the selection.
            selectedText = dialogueVM.SelectedText;
            return dialogueVM.Result;
        }
    }
}
