using GarviTor.WPF.Dialogues.ViewModels;
using GarviTor.WPF.Dialogues.Views;
using System;
using System.Windows;

namespace GarviTor.WPF.Dialogues
{
    public enum MessageType { Information, Warning, Error }
    /// <summary>
    /// Modal message box with no result; callers only wait for it to be dismissed.
    /// </summary>
    public static class InformationDialogue
    { 
        /// <summary>
        /// Shows a dialogue box in the style given with a message, title and type of message
        /// </summary>
        /// <param name="message">The message to show</param>
        /// <param name="title">The title</param>
        /// <param name="type"><see cref="MessageType"/></param>
        /// <param name="buttonStyle">The button style to use</param>
        /// <seealso cref="ViewModels.InformationDialogueViewModel"/>
        public static void Show(string message, string title, MessageType type, Style buttonStyle)
        {
            // Invoke runs the dialogue synchronously on the UI thread, so callers on worker
            // threads block until it closes.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var dialogueVM = new InformationDialogueViewModel( message, title, type, buttonStyle);
                var window = new InformationDialogueView
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    DataContext = dialogueVM,
                    ShowInTaskbar = false
                };

                window.ShowDialog();
                // ShowDialog has already returned once the window closed, so this is only a
                // follow-up after dismissal.
                window.Close();
            }));
        }


    }

}
