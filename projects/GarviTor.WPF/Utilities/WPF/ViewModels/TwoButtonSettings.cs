/*
 * Groups the settings for two buttons that share one update callback and forwards each set and
 * clear call to the matching ButtonSettings. Because the callback is shared, a change to either
 * button notifies the same owner.
 */
using System;

namespace GarviTor.Utilities.WPF.ViewModels
{
    public class TwoButtonSettings
    {
        public ButtonSettings Button1Settings { get; set; }
        public ButtonSettings Button2Settings { get; set; }

        public TwoButtonSettings(Action buttonSettingsUpdated)
        {
            Button1Settings = new ButtonSettings(buttonSettingsUpdated);
            Button2Settings = new ButtonSettings(buttonSettingsUpdated);
        }

        public void SetButton1(string text, Action handler)
        {
            Button1Settings.SetButton(text, handler);
        }

        public void SetButton2(string text, Action handler)
        {
            Button2Settings.SetButton(text, handler);
        }

        public void ClearButton1()
        {
            Button1Settings.ClearButton();
        }

        public void ClearButton2()
        {
            Button2Settings.ClearButton();
        }

        /// <summary>
        /// Clears button 1 and then button 2, so the shared callback fires twice; on the first call
        /// the owner still sees button 2 holding its old text and handler.
        /// </summary>
        public void ClearAllButtons()
        {
            ClearButton1();
            ClearButton2();
        }
    }
}
