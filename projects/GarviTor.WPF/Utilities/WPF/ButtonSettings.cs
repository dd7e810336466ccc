/*
 * Holds the text and click handler for one button, with an optional callback fired after each
 * SetButton or ClearButton so an owner can refresh its bindings.
 */
using System;

namespace GarviTor.Utilities.WPF
{
    public class ButtonSettings
    {
        /// <summary>
        /// May be null, in which case changes are made silently. Assigning ActionText or
        /// ActionHandler directly never invokes it.
        /// </summary>
        private Action m_ButtonSettingsUpdated;

        public string ActionText { get; set; } = "";
        public Action ActionHandler { get; set; }

        public ButtonSettings(Action buttonSettingsUpdated = null)
        {
            m_ButtonSettingsUpdated = buttonSettingsUpdated;
        }

        public void SetButton(string text, Action handler)
        {
            ActionText = text;
            ActionHandler = handler;

            m_ButtonSettingsUpdated?.Invoke();
        }

        public void ClearButton()
        {
            ActionText = "";
            // A null handler is what makes ActionButtonViewModel report the button as disabled.
            ActionHandler = null;

            m_ButtonSettingsUpdated?.Invoke();
        }
    }
}
