/*
 * Supplies the message button style from application resources, or an empty Style if the lookup
 * throws, such as with no running Application.
 */
using System.Windows;

namespace GarviTor.ZEB.ZEBLocate
{
    public static class ZEBLocateWPFInfo
    {
        public static Style MessageButtonStyle
        {
            get {
                try {
                    return Application.Current.Resources["NonToggleButton"] as Style;
                } catch {
                    return new Style();
                }
            }
        }
    }
}
