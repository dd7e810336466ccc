using System.Windows;
using System.Windows.Input;
using GarviTor.WPF.MVVMBasics;
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.WPF.Dialogues.ViewModels
{
    /// <summary>
    /// A message with a title; OK (or yes) closes the window with Result true, cancel (or no)
    /// with Result false.
    /// </summary>
    public abstract class DialogueViewModel : ViewModel
    {
        public string Message { get; }
        public string Title { get; }
        public Style ButtonStyle { get; }
        public bool Result { get; private set; }

        public ICommand OKCommand => new Command<ICloseable>(window => Close(window, true));
        public ICommand CancelCommand => new Command<ICloseable>(window => Close(window, false));

        protected DialogueViewModel(string message, string title, Style buttonStyle)
        {
            Message = message;
            Title = title;
            ButtonStyle = buttonStyle;
        }

        private void Close(ICloseable window, bool result)
        {
            Result = result;
            window?.Close();
        }
    }
}
