/*
 * Attached property that makes a TextBox select all its text when it gets focus. Setting it to
 * true hooks two handlers on the box, and setting it to false unhooks them. Keyboard focus selects
 * all directly. A left click on an unfocused box is intercepted: the box is focused in code so the
 * focus handler runs, and the click is marked handled so the mouse-down does not then place a
 * caret and lose the selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GarviTor.Utilities.WPF
{
    public static class SelectAllOnFocusExtension
    {
        /// <summary>
        /// Defaults to false. The change callback does the wiring, so a value set from XAML and one
        /// set through SetSelectAllOnFocus both take effect.
        /// </summary>
        public static readonly DependencyProperty SelectAllOnFocusProperty =
            DependencyProperty.RegisterAttached("SelectAllOnFocus", typeof(bool), typeof(SelectAllOnFocusExtension),
            new UIPropertyMetadata(false, SelectAllOnFocusPropertyChanged));

        [System.Windows.AttachedPropertyBrowsableForChildren(IncludeDescendants = false)]
        [System.Windows.AttachedPropertyBrowsableForType(typeof(TextBox))]
        public static bool GetSelectAllOnFocus(DependencyObject obj)
        {
            return (bool)obj.GetValue(SelectAllOnFocusProperty);
        }

        public static void SetSelectAllOnFocus(DependencyObject obj, bool value)
        {
            obj.SetValue(SelectAllOnFocusProperty, value);
        }

        private static void SelectAllOnFocusPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // On any other element type the value is stored but has no effect.
            if (obj is TextBox)
            {
                var textBox = obj as TextBox;

                // A null or non-bool value counts as false.
                if ((e.NewValue as bool?).GetValueOrDefault(false))
                {
                    // Setting true while already true is not a change, so the property system does
                    // not call back and the handlers are not added twice.
                    textBox.GotKeyboardFocus += OnKeyboardFocusSelectText;
                    textBox.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
                }
                else
                {
                    textBox.GotKeyboardFocus -= OnKeyboardFocusSelectText;
                    textBox.PreviewMouseLeftButtonDown -= OnMouseLeftButtonDown;
                }
            }
        }

        private static void OnKeyboardFocusSelectText(object sender, KeyboardFocusChangedEventArgs e)
        {
            // OriginalSource is the element that received focus; focus landing on anything other
            // than a TextBox is ignored.
            var textBox = e.OriginalSource as TextBox;
            textBox?.SelectAll();
        }

        private static void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click usually hits an inner part of the template, so walk up to the owning
            // TextBox.
            DependencyObject parent = GetParentFromVisualTree(e.OriginalSource);
            if (parent == null) return;

            var textBox = (TextBox)parent;
            // Only the first click into an unfocused box is swallowed; clicks in a box that
            // already has focus keep their normal caret placement.
            if (!textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
                e.Handled = true;
            }
        }

        private static DependencyObject GetParentFromVisualTree(object source)
        {
            // A source that is not a UIElement gives null at once, and the click is then left
            // alone.
            DependencyObject parent = source as UIElement;
            while (parent != null && !(parent is TextBox))
                parent = VisualTreeHelper.GetParent(parent);

            return parent;
        }
    }
}
