/*
 * Exposes one ButtonSettings to a button view as a label, an enabled flag and a command that runs
 * the current handler. Assigning new settings raises PropertyChanged with a null name, which tells
 * bindings that all properties changed. The derived properties read through ActiveButtonSettings,
 * so settings must be assigned before they are read.
 */
using GarviTor.WPF.MVVMComponents;
using System;
using System.Windows.Input;

namespace GarviTor.Utilities.WPF.ViewModels
{
    public class ActionButtonViewModel : ViewModel
    {
        private ButtonSettings m_ActiveButtonSettings;
        public ButtonSettings ActiveButtonSettings
        {
            get { return m_ActiveButtonSettings; }
            set { m_ActiveButtonSettings = value; NotifyPropertyChanged(null); }
        }
        public string ActionName { get { return ActiveButtonSettings.ActionText; } }
        public bool ActionEnabled { get { return ActiveButtonSettings.ActionHandler != null; } }
        public Action ActionHandler { get { return ActiveButtonSettings.ActionHandler; } }
        /// <summary>
        /// A new Command is built on each read. It calls Action, which looks up the handler at
        /// click time, so a handler replaced later is still the one that runs.
        /// </summary>
        public ICommand ActionCommand { get { return new Command(Action); } }
        private void Action()
        {
            ActionHandler?.Invoke();
        }
    }
}
