/*
 * Adds editable text to the base dialogue; it starts as the given initial text and, unlike the
 * other data, can be set later.
 */
using System.Windows;

namespace GarviTor.WPF.Dialogues.ViewModels
{
    public class TextInputDialogueViewModel : DialogueViewModel
    {
        public string InputText { get; set; }

        public TextInputDialogueViewModel(string message, string title, Style buttonStyle, string initialText)
            : base(message, title, buttonStyle)
        {
            InputText = initialText;
        }
    }
}
