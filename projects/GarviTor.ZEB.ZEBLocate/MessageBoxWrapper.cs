using System.Collections.Generic;
using GarviTor.ZEB.ZEBLocate.Common;

namespace GarviTor.ZEB.ZEBLocate
{
    /// <summary>
    /// Wraps (i.e., gets rid of the OwnerAppName identifier for) the information dialogue at the GSWPFLib level.
    /// </summary>
    public static class InformationDialogue
    {
        public static void Show(string message, string title, global::GarviTor.WPF.Dialogues.MessageType type)
        {
            // Every information dialogue goes through this overload so the button style comes from
            // ZEBLocateWPFInfo.MessageButtonStyle rather than from each caller.
            global::GarviTor.WPF.Dialogues.InformationDialogue.Show(message, title, type, ZEBLocateWPFInfo.MessageButtonStyle);
        }
    }

    /// <summary>
    /// Wraps (i.e., gets rid of the OwnerAppName identifier for) the yes/no dialogue at the GSWPFLib level.
    /// </summary>
    public static class YesNoDialogue
    {
        public static bool Show(string message, string title)
        {
            // The returned bool is passed straight through from the library dialogue, so its
            // meaning is whatever that dialogue reports.
            return global::GarviTor.WPF.Dialogues.YesNoDialogue.Show(message, title, ZEBLocateWPFInfo.MessageButtonStyle);
        }
    }

    /// <summary>
    /// Wraps (i.e., gets rid of the OwnerAppName identifier for) the input dialogue at the GSWPFLib level.
    /// </summary>
    public static class TextInputDialogue
    {
        public static bool Show(string message, string title, string initialText, out string inputText)
        {
            // inputText is assigned by the library call; callers receive it unchanged, whatever
            // the return value is.
            return global::GarviTor.WPF.Dialogues.TextInputDialogue.Show(message, title, ZEBLocateWPFInfo.MessageButtonStyle, initialText, out inputText);
        }
    }

    /// <summary>
    /// Wraps (i.e., gets rid of the OwnerAppName identifier for) the combo box dialogue at the GSWPFLib level.
    /// </summary>
    public static class ComboBoxDialogue
    {
        public static bool Show(string message, string title, List<string> options, string initialSelection, out string selectedText)
        {
            // options and initialSelection are forwarded untouched; no check is made here that the
            // selection appears in the list.
            return global::GarviTor.WPF.Dialogues.ComboBoxDialogue.Show(message, title, ZEBLocateWPFInfo.MessageButtonStyle, options,
                initialSelection, out selectedText);
        }
    }
}
