/*
 * Adds captions for the two buttons and a separate style for the second, with the captions
 * defaulting to Yes and No.
 */
using System.Windows;

namespace GarviTor.WPF.Dialogues.ViewModels
{
    public class YesNoDialogueViewModel : DialogueViewModel
    {
        public string YesText { get; }
        public string NoText { get; }
        public Style NoButtonStyle { get; }

        public YesNoDialogueViewModel(string message, string title, Style buttonStyle, string yesText = "Yes", string noText = "No", Style noButtonStyle = null)
            : base(message, title, buttonStyle)
        {
            YesText = yesText;
            NoText = noText;
            // A null style for the no button falls back to the yes button's style.
            NoButtonStyle = noButtonStyle ?? buttonStyle;
        }
    }
}
