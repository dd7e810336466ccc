/*
 * Loads the yes/no window's markup; through ICloseable, DialogueViewModel's commands can close it.
 */
using System.Windows;
using GarviTor.WPF.MVVMBasics;

namespace GarviTor.WPF.Dialogues.Views
{
    public partial class YesNoDialogueView : Window, ICloseable
    {
        public YesNoDialogueView()
        {
            InitializeComponent();
        }
    }
}
