/*
 * Loads the information window's markup; being ICloseable lets DialogueViewModel's commands close
 * the window.
 */
using System.Windows;
using GarviTor.WPF.MVVMBasics;

namespace GarviTor.WPF.Dialogues.Views
{
    public partial class InformationDialogueView : Window, ICloseable
    {
        public InformationDialogueView()
        {
            InitializeComponent();
        }
    }
}
