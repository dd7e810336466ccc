/*
 * Lets XAML send files dropped on an element to an IFileDragDropTarget through two attached
 * properties. Setting the enabled flag to true turns on AllowDrop and hooks one shared static Drop
 * handler. That handler reads the file list from the drop data and passes it, with the element, to
 * the target attached to that element at the moment of the drop.
 */
using System.Windows;

namespace GarviTor.WPF.DragDrop
{
    /// <summary>
    /// Attached properties that route files dropped on an element to the IFileDragDropTarget
    /// (usually the element's view model): set IsFileDragDropEnabled to true and bind
    /// FileDragDropTarget.
    /// </summary>
    public static class FileDragDrop
    {
        public static readonly DependencyProperty IsFileDragDropEnabledProperty =
            DependencyProperty.RegisterAttached("IsFileDragDropEnabled", typeof(bool), typeof(FileDragDrop),
                new PropertyMetadata(false, OnIsFileDragDropEnabledChanged));

        public static readonly DependencyProperty FileDragDropTargetProperty =
            DependencyProperty.RegisterAttached("FileDragDropTarget", typeof(IFileDragDropTarget), typeof(FileDragDrop));

        public static bool GetIsFileDragDropEnabled(DependencyObject element) => (bool)element.GetValue(IsFileDragDropEnabledProperty);
        public static void SetIsFileDragDropEnabled(DependencyObject element, bool value) => element.SetValue(IsFileDragDropEnabledProperty, value);
        public static IFileDragDropTarget GetFileDragDropTarget(DependencyObject element) => (IFileDragDropTarget)element.GetValue(FileDragDropTargetProperty);
        public static void SetFileDragDropTarget(DependencyObject element, IFileDragDropTarget value) => element.SetValue(FileDragDropTargetProperty, value);

        private static void OnIsFileDragDropEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // Only a UIElement has a Drop event; on any other object the flag is stored but does
            // nothing.
            if (!(element is UIElement uiElement))
                return;
            // Unhooking first means that setting true twice never adds the handler twice, and that
            // false removes it; AllowDrop is not reset on false.
            uiElement.Drop -= OnDrop;
            if ((bool)e.NewValue)
            {
                uiElement.AllowDrop = true;
                uiElement.Drop += OnDrop;
            }
        }

        /// <summary>
        /// The target is read from the sender when the drop happens, so a later rebinding applies;
        /// drops without a file list, drops on a disabled element and an unset target are ignored.
        /// </summary>
        private static void OnDrop(object sender, DragEventArgs e)
        {
            // A disabled element takes no drops.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] filePaths && sender is UIElement { IsEnabled: true } element)
                GetFileDragDropTarget(element)?.OnFileDrop(sender, filePaths);
        }
    }
}
