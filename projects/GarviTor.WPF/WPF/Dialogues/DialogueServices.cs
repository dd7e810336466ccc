using System.Windows;
using GarviTor.WPF.Dialogues.ViewModels;

namespace GarviTor.WPF.Dialogues
{
    /// <summary>
    /// The dialogues of one application, in its button styles. Each call shows a modal dialogue
    /// on the UI thread and waits for it, so it may be made from any thread.
    /// </summary>
    public class DialogueServices
    {
        public enum MessageType
        {
            Information,
            Warning,
            Error,
            Exclamation
        }

        private readonly Style m_ButtonStyle;
        private readonly Style m_NoButtonStyle;

        public DialogueServices(Style buttonStyle) : this(buttonStyle, buttonStyle)
        {
        }

        public DialogueServices(Style buttonStyle, Style noButtonStyle)
        {
            m_ButtonStyle = buttonStyle;
            m_NoButtonStyle = noButtonStyle;
        }

        public bool ShowYesNoDialogue(string message, string title) => ShowYesNoDialogue(message, title, "Yes", "No");

        /// <summary>
        /// True when the user chose the first (yes) button.
        /// </summary>
        public bool ShowYesNoDialogue(string message, string title, string yesText, string noText)
        {
            return YesNoDialogue.Show(new YesNoDialogueViewModel(message, title, m_ButtonStyle, yesText, noText, m_NoButtonStyle));
        }

        public void ShowInformationDialogue(string message, string title) => ShowInformationDialogue(message, title, MessageType.Information);

        /// <summary>
        /// An exclamation is shown as a warning.
        /// </summary>
        public void ShowInformationDialogue(string message, string title, MessageType type)
        {
            var dialogueType = type == MessageType.Error ? Dialogues.MessageType.Error
                             : type == MessageType.Information ? Dialogues.MessageType.Information
                             : Dialogues.MessageType.Warning;
            InformationDialogue.Show(message, title, dialogueType, m_ButtonStyle);
        }

        public bool ShowTextInputDialogue(string message, string title, string initialText, out string inputText) =>
            TextInputDialogue.Show(message, title, m_ButtonStyle, initialText, out inputText);
    }
}
