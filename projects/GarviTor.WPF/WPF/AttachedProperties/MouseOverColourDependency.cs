using System.Windows;
using System.Windows.Media;

namespace GarviTor.WPF.AttachedProperties
{
  /// <summary>
  /// Colouration to use when mouse is over this item
  /// </summary>
  public class MouseOverColourDependency
  {
    /// <summary>
    /// The default is taken from the System.Drawing palette, a different colour type from WPF's
    /// Color, so it has to be converted below.
    /// </summary>
    private static readonly System.Drawing.Color s_DefaultDrawingColour =
      System.Drawing.Color.Orange;

    /// <summary>
    /// Only R, G and B are copied, so the default is always fully opaque whatever alpha the source
    /// colour has.
    /// </summary>
    private static readonly Color s_DefaultColourValue = Color.FromRgb(s_DefaultDrawingColour.R,
                                                                       s_DefaultDrawingColour.G, 
                                                                       s_DefaultDrawingColour.B);

    #region Attached property dependencies

    /// <summary>
    /// The default lives in the metadata, so an element that never calls SetMouseOverColour still
    /// reads the default colour.
    /// </summary>
    public static readonly DependencyProperty MouseOverColourProperty =
      DependencyProperty.RegisterAttached("MouseOverColour",
                                          typeof(Color),
                                          typeof(MouseOverColourDependency),
                                          new PropertyMetadata(s_DefaultColourValue));

    /// <summary>
    /// Sets the MouseOverColour property.
    /// </summary>
    /// <param name="element">UI element to apply colour to</param>
    /// <param name="value">Colour to apply</param>
    public static void SetMouseOverColour(UIElement element, Color value)
    {
      element.SetValue(MouseOverColourProperty, value);
    }

    /// <summary>
    /// Gets the MouseOverColour property.
    /// </summary>
    /// <param name="element">UI element to get colour of</param>
    public static Color GetMouseOverColour(UIElement element)
    {
      return (Color)element.GetValue(MouseOverColourProperty);
    }

    #endregion
  }
}
