/*
 * Adds a list of options and the selected text to the base dialogue's message, title, button style
 * and result.
 */
using System.Collections.Generic;
using System.Windows;

namespace GarviTor.WPF.Dialogues.ViewModels
{
    public class ComboBoxDialogueViewModel : DialogueViewModel
    {
        public List<string> Options { get; }
        public string SelectedText { get; set; }

        public ComboBoxDialogueViewModel(string message, string title, Style buttonStyle, List<string> options, string initialSelection)
            : base(message, title, buttonStyle)
        {
            // The caller's own list is stored, not a copy, so later changes to that list show
            // here.
            Options = options;
            SelectedText = initialSelection;
        }
    }
}
