/*
 * Loads the text input window's markup; ICloseable lets the OK and cancel commands close it.
 */
using System.Windows;
using GarviTor.WPF.MVVMBasics;

namespace GarviTor.WPF.Dialogues.Views
{
    public partial class TextInputDialogueView : Window, ICloseable
    {
        public TextInputDialogueView()
        {
            InitializeComponent();
        }
    }
}
