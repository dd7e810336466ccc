using GarviTor.WPF.Dialogues.ViewModels;
using GarviTor.WPF.Dialogues.Views;
using System.Windows;

namespace GarviTor.WPF.Dialogues
{
    public static class TextInputDialogue
    {
        /// <summary>
        /// Shows a dialogue box in the style given with a message and title, in addition to Ok and Cancel buttons and a text input window..
        /// </summary>
        /// <param name="message">The message to show</param>
        /// <param name="title">The title</param>
        /// <param name="buttonStyle">The button style to use</param>
        /// <param name="initialText">The initial text to show in the input textbox</param>
        /// <param name="inputText">The resulting text in the input textbox</param>
        /// <returns>True if the OK button was pressed, false otherwise</returns>
        /// <seealso cref="ViewModels.YesNoDialogueViewModel"/>
        public static bool Show(string message, string title, Style buttonStyle, string initialText, out string inputText)
        {
            // Kept outside the dispatcher lambda so InputText and Result stay reachable once the
            // dialogue has closed.
            var dialogueVM = new TextInputDialogueViewModel(message, title, buttonStyle, initialText);
            // Invoke is synchronous, so the out value below is read only after the user has
            // finished.
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                var window = new TextInputDialogueView
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    DataContext = dialogueVM,
                    ShowInTaskbar = false
                };
                window.ShowDialog();
                window.Close();
            }));
            // InputText is copied out even on Cancel, so callers should check the returned flag
            // before using it.
            inputText = dialogueVM.InputText;
            return dialogueVM.Result;
        }

    }
}
