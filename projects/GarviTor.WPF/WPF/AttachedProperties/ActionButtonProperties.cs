using System.Windows;
using System.Windows.Media;

namespace GarviTor.WPF.AttachedProperties
{
  /// <summary>
  /// Attached settings for button styling. Each getter returns its metadata default on any element
  /// where the setter was never called.
  /// </summary>
  public class ActionButtonProperties
  {
    #region Attached property dependencies

    /// <summary>
    /// Off by default, so a button is only highlighted where it opts in.
    /// </summary>
    public static readonly DependencyProperty HighlightProperty =
      DependencyProperty.RegisterAttached("Highlight",
                                          typeof(bool),
                                          typeof(ActionButtonProperties),
                                          new PropertyMetadata(false));

    /// <summary>
    /// A hex string with alpha FF, so the default hover colour is fully opaque.
    /// </summary>
    private static readonly Color s_DefaultHoverColourValue = 
      (Color)ColorConverter.ConvertFromString("#FFBEE6FD");

    public static readonly DependencyProperty HoverColourProperty =
      DependencyProperty.RegisterAttached("HoverColour",
                                          typeof(Color),
                                          typeof(ActionButtonProperties),
                                          new PropertyMetadata(s_DefaultHoverColourValue));

    /// <summary>
    /// This default is the same value as the hover default, so a button that sets neither colour
    /// shows no change on hover.
    /// </summary>
    private static readonly Color s_DefaultBackgroundColourValue =
      (Color)ColorConverter.ConvertFromString("#FFBEE6FD");

    /// <summary>
    /// Registered on this class but attachable to any UIElement. Setting it on one element never
    /// changes another element's value.
    /// </summary>
    public static readonly DependencyProperty BackgroundColourProperty =
      DependencyProperty.RegisterAttached("BackgroundColour",
                                          typeof(Color),
                                          typeof(ActionButtonProperties),
                                          new PropertyMetadata(s_DefaultBackgroundColourValue));

    /// <summary>
    /// Sets the Highlight property.
    /// </summary>
    /// <param name="element">UI element to apply highlight to</param>
    /// <param name="value">Highlight value to apply</param>
    public static void SetHighlight(UIElement element, bool value)
    {
      element.SetValue(HighlightProperty, value);
    }

    /// <summary>
    /// Gets the Highlight property.
    /// </summary>
    /// <param name="element">UI element to get highlight of</param>
    public static bool GetHighlight(UIElement element)
    {
      // The unboxing cast holds because the property is registered as bool with a bool default.
      return (bool)element.GetValue(HighlightProperty);
    }

    /// <summary>
    /// Sets the HoverColour property.
    /// </summary>
    /// <param name="element">UI element to apply colour to</param>
    /// <param name="value">Colour to apply</param>
    public static void SetHoverColour(UIElement element, Color value)
    {
      element.SetValue(HoverColourProperty, value);
    }

    /// <summary>
    /// Gets the HoverColour property.
    /// </summary>
    /// <param name="element">UI element to get colour of</param>
    public static Color GetHoverColour(UIElement element)
    {
      // The unboxing cast holds because the property is registered as Color and has a Color
      // default.
      return (Color)element.GetValue(HoverColourProperty);
    }

    /// <summary>
    /// Sets the BackgroundColour property.
    /// </summary>
    /// <param name="element">UI element to apply colour to</param>
    /// <param name="value">Colour to apply</param>
    public static void SetBackgroundColour(UIElement element, Color value)
    {
      element.SetValue(BackgroundColourProperty, value);
    }

    /// <summary>
    /// Gets the BackgroundColour property.
    /// </summary>
    /// <param name="element">UI element to get colour of</param>
    public static Color GetBackgroundColour(UIElement element)
    {
      return (Color)element.GetValue(BackgroundColourProperty);
    }

    #endregion
  }
}
