/*
 * Window code-behind that only loads its markup; as an ICloseable, the dialogue commands can close
 * it.
 */
using System.Windows;
using GarviTor.WPF.MVVMBasics;

namespace GarviTor.WPF.Dialogues.Views
{
    public partial class ComboBoxDialogueView : Window, ICloseable
    {
        public ComboBoxDialogueView()
        {
            InitializeComponent();
        }
    }
}
