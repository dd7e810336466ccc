/*
 * Holds information text and calls the supplied callback after every assignment, even one that
 * repeats the same text, so the owner can refresh its panel; a null callback is allowed.
 */
using System;

namespace GarviTor.Utilities.WPF.ViewModels
{
    public class InformationSettings
    {
        private Action m_InformationSettingsUpdated;
        private string m_InformationText = "";

        public string InformationText
        {
            get { return m_InformationText; }
            set { m_InformationText = value; m_InformationSettingsUpdated?.Invoke(); }
        }

        public InformationSettings(Action informationSettingsUpdated)
        {
            m_InformationSettingsUpdated = informationSettingsUpdated;
        }
    }
}
