/*
 * Holds one shared dialogue service for the locate tool. It is built on first read with the tool's
 * message button style and reused after that; the class itself cannot be instantiated.
 */
using GarviTor.WPF.Dialogues;

namespace GarviTor.ZEB.ZEBLocate
{
    public class LocateDialogueServices
    {
        private static DialogueServices s_LocateDialogues;
        public static DialogueServices LocateDialogues
        {
            get {
                return s_LocateDialogues ??
                       (s_LocateDialogues = new DialogueServices(ZEBLocateWPFInfo.MessageButtonStyle));
            }
        }

        private LocateDialogueServices()
        {
        }
    }
}
