/*
 * Holds a title and display text for a text window. Both are set once in the constructor and raise
 * no change notifications, since they never change afterwards.
 */
using GarviTor.Utilities.WPF.ViewModels;
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.WPF.Windows.ViewModels
{
    public class TextBoxViewModel : ViewModel
    {
        public string Title { get; private set; }
        public string DisplayText { get; private set; }

        public TextBoxViewModel(string title, string displayText)
        {
            Title = title;
            DisplayText = displayText;
        }
    }
}
