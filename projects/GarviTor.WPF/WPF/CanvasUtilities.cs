/*
 * Static helpers that create WPF shapes and text, add them to a Canvas and position them through
 * Canvas.Left and Canvas.Top. Each call adds new children and keeps no reference to them, so
 * repeated calls stack shapes rather than replace them. The offsets move each shape's own box. For
 * lines and paths, the final canvas position is therefore the offset plus the coordinates inside
 * the shape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarviTor.WPF
{
    public static class CanvasUtilities
    {
        public static void DrawCircleOutline(Canvas canvas,
                                             double innerDiameter,
                                             Brush borderColour,
                                             double borderThickness,
                                             double left,
                                             double top)
        {
            // The stroke is drawn inside the ellipse's bounds, so adding twice the thickness to
            // the size keeps a clear inner area of innerDiameter. For example, innerDiameter 100
            // and borderThickness 5 give a 110 by 110 ellipse whose inside measures 100.
            var ellipse = new Ellipse
            {
                Width = innerDiameter + 2.0 * borderThickness,
                Height = innerDiameter + 2.0 * borderThickness,
                Stroke = borderColour,
                StrokeThickness = borderThickness
            };

            canvas.Children.Add(ellipse);
            // left and top place the outer edge of the border, not the centre of the circle.
            Canvas.SetLeft(ellipse, left);
            Canvas.SetTop(ellipse, top);
        }

        public static void AddCrossToCanvas(Canvas canvas,
                                            Point centre,
                                            double crossLength,
                                            Brush crossColour,
                                            double crossThickness,
                                            double left,
                                            double top)
        {
            // Both endpoints share centre.X and lie crossLength above and below centre. For
            // example, centre (50, 50) with crossLength 10 runs from (50, 40) to (50, 60).
            var horizontalLine = new Line
            {
                X1 = centre.X,
                Y1 = centre.Y - crossLength,
                X2 = centre.X,
                Y2 = centre.Y + crossLength,
                Stroke = crossColour,
                StrokeThickness = crossThickness
            };
            // Both endpoints share centre.Y and lie crossLength either side of centre, so the two
            // lines together form a plus sign whose arms each reach crossLength from centre.
            var verticalLine = new Line
            {
                X1 = centre.X - crossLength,
                Y1 = centre.Y,
                X2 = centre.X + crossLength,
                Y2 = centre.Y,
                Stroke = crossColour,
                StrokeThickness = crossThickness
            };

            canvas.Children.Add(horizontalLine);
            // Both lines get the same offset, so the cross centre lands at (left + centre.X, top +
            // centre.Y) on the canvas.
            Canvas.SetLeft(horizontalLine, left);
            Canvas.SetTop(horizontalLine, top);
            canvas.Children.Add(verticalLine);
            Canvas.SetLeft(verticalLine, left);
            Canvas.SetTop(verticalLine, top);
        }

        public static void AddTextToCanvas(Canvas canvas,
                                           Brush textColour,
                                           string text,
                                           double left,
                                           double top)
        {
            // The font size is fixed at 100 device-independent units; callers choose only colour,
            // text and position.
            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = textColour,
                FontSize = 100.0
            };

            canvas.Children.Add(textBlock);
            Canvas.SetLeft(textBlock, left);
            Canvas.SetTop(textBlock, top);
        }

        public static void AddColouredLeftSemicircleToCanvas(
            Canvas lensCanvas,
            Brush fillColour,
            double radius,
            double left,
            double top)
        {
            // In screen coordinates, with y pointing down, a counterclockwise sweep from the top
            // point to the bottom point bulges to the left.
            AddColouredSemicircleToCanvas(lensCanvas, fillColour, radius, SweepDirection.Counterclockwise, left, top);
        }

        public static void AddColouredRightSemicircleToCanvas(
            Canvas lensCanvas,
            Brush fillColour,
            double radius,
            double left,
            double top)
        {
            AddColouredSemicircleToCanvas(lensCanvas, fillColour, radius, SweepDirection.Clockwise, left, top);
        }

        /// <summary>
        /// Draws a half-transparent half disc whose flat edge lies on x = radius inside a box 2 ×
        /// radius tall. A left half and a right half drawn with the same radius, left and top
        /// therefore meet along that edge and form a full circle.
        /// </summary>
        public static void AddColouredSemicircleToCanvas(Canvas lensCanvas,
                                                         Brush fillColour,
                                                         double radius,
                                                         SweepDirection sweepDirection,
                                                         double left,
                                                         double top)
        {
            var path = new Path();
            var pathGeometry = new PathGeometry();
            var pathFigure = new PathFigure();
            var pathFigureCollection = new PathFigureCollection();
            // The endpoints are exactly one diameter apart and the arc radius equals radius, so
            // either possible arc is a half circle. On a circular arc, the 45 degree rotation and
            // the large-arc flag do not change the shape.
            var arcSegment = new ArcSegment(new Point(radius, 2.0 * radius),
                                       new System.Windows.Size(radius, radius),
                                       45,
                                       true,
                                       sweepDirection,
                                       true);

            lensCanvas.Children.Add(path);
            path.Fill = fillColour;
            // Opacity 0.5 lets shapes underneath, and overlapping halves, show through.
            path.Opacity = 0.5;
            path.Data = pathGeometry;
            // The figure starts at the top of the flat edge and the arc ends at its bottom. With
            // Fill set, WPF fills the open figure as if the straight edge closed it.
            pathFigure.StartPoint = new Point(radius, 0.0);
            pathFigureCollection.Add(pathFigure);
            pathGeometry.Figures = pathFigureCollection;
            pathFigure.Segments.Add(arcSegment);
            Canvas.SetLeft(path, left);
            Canvas.SetTop(path, top);
        }
    }
}
