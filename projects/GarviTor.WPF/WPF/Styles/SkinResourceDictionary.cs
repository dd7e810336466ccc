/*
 * ResourceDictionary that loads one of several skin dictionaries, chosen by the static
 * SelectedSkin. Each skin Uri setter re-evaluates the choice, so when the URIs are set from XAML,
 * Source switches as soon as the selected skin's URI arrives. SelectedSkin must be set before the
 * dictionary is built; a later change has no effect until a skin URI is assigned again.
 */
using System;
using System.Windows;


namespace GarviTor.WPF.Styles
{
    public class SkinResourceDictionary : ResourceDictionary
    {
        public enum Skin
        {
            Black,
            Blue,
            VelnonorLight
        }

        /// <summary>
        /// Static, so it applies to every instance; it defaults to Black, the first enum member.
        /// </summary>
        public static Skin SelectedSkin { get; set; }

        private Uri m_BlueSkin;
        public Uri BlueSkin
        {
            get { return m_BlueSkin; }
            set
            {
                m_BlueSkin = value; UpdateSource();
            }
        }

        private Uri m_BlackSkin;
        public Uri BlackSkin
        {
            get { return m_BlackSkin; }
            set
            {
                m_BlackSkin = value; UpdateSource();
            }
        }

        private Uri m_VelnonorLightSkin;
        public Uri VelnonorLightSkin
        {
            get { return m_VelnonorLightSkin; }
            set
            {
                m_VelnonorLightSkin = value; UpdateSource();
            }
        }

        private void UpdateSource()
        {
            Uri desiredSkin;
            switch (SelectedSkin)
            {
                case Skin.Blue:
                    desiredSkin = BlueSkin;
                    break;
                case Skin.Black:
                    desiredSkin = BlackSkin;
                    break;
                case Skin.VelnonorLight:
                    desiredSkin = VelnonorLightSkin;
                    break;
                // A value outside the enum falls back to BlackSkin.
                default:
                    desiredSkin = BlackSkin;
                    break;
            }

            // The null check ignores calls made before the selected skin's URI is set, and the
            // inequality check avoids reloading the same dictionary.
            if (desiredSkin != null && Source != desiredSkin)
            {
                Source = desiredSkin;
            }
        }
    }
}
