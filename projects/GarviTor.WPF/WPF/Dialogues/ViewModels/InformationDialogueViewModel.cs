/*
 * Adds a message type, set once at construction, to the base dialogue's message, title, button
 * style and result.
 */
using System.Windows;

namespace GarviTor.WPF.Dialogues.ViewModels
{
    public class InformationDialogueViewModel : DialogueViewModel
    {
        public MessageType Type { get; }

        public InformationDialogueViewModel(string message, string title, MessageType type, Style buttonStyle)
            : base(message, title, buttonStyle)
        {
            Type = type;
        }
    }
}
