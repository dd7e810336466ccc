/*
 * Draws a crosshair marker over an element: a circle, navy by default, around a fixed centre
 * point, with one vertical and one horizontal line across it. Each render divides the radius and
 * pen thickness by the scale given to the constructor. The adorner is clipped and ignores hit
 * testing.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GarviTor.WPF.Adorners
{
  public class CrossHairsAdorner : Adorner
  {
    private static readonly double s_Radius = 60;
    private static readonly double s_PenThickness = 8;
    private static readonly SolidColorBrush s_PenColour = new SolidColorBrush(Colors.Navy);

    private readonly Point m_CentrePoint;
    private readonly double m_Scale;

    public double Radius { get; set; } = s_Radius;
    public double PenThickness { get; set; } = s_PenThickness;
    public SolidColorBrush PenColour { get; set; } = s_PenColour;

    /// <summary>
    /// Initializes a new instance of the <see cref="CrossHairsAdorner"/> class
    /// </summary>
    /// <param name="adornedElement">Element to draw crosshairs on</param>
    /// <param name="centrePoint">Centre point to draw them from</param>
    /// <param name="scale">Scale of visual cue</param>
    public CrossHairsAdorner(UIElement adornedElement, Point centrePoint, double scale) : base(adornedElement)
    {
      m_CentrePoint = centrePoint;
      m_Scale = scale;

      IsClipEnabled = true;
      IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      var pen = new Pen(PenColour, PenThickness / m_Scale);

      // With the default radius 60 and a scale of 2, the circle radius and each half-line are 30,
      // so both lines end on the circle.
      var sizeScaled = Radius / m_Scale;

      drawingContext.DrawEllipse(null, pen, m_CentrePoint, sizeScaled, sizeScaled);

      drawingContext.DrawLine(pen, new Point(m_CentrePoint.X, m_CentrePoint.Y - sizeScaled), new Point(m_CentrePoint.X, m_CentrePoint.Y + sizeScaled));
      drawingContext.DrawLine(pen, new Point(m_CentrePoint.X - sizeScaled, m_CentrePoint.Y), new Point(m_CentrePoint.X + sizeScaled, m_CentrePoint.Y));
    }
  }
}
