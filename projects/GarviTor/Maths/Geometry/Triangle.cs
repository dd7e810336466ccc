using System;

namespace GarviTor.Maths.Geometry
{
    /// <summary>
    /// Utility class for calculations using a Triangle.
    /// </summary>
    public static class Triangle
    {
        /// <summary>
        /// Returns true if the point is strictly inside the triangle, i.e. not on any of its edges.
        /// </summary>
        public static bool PointLiesStrictlyWithinTriangle(
            (int x, int y) vertexA,
            (int x, int y) vertexB,
            (int x, int y) vertexC,
            (int x, int y) pointP
        )
        {
            // Each sign tells which side of an edge P lies on. A zero, meaning P is on that edge's
            // line, fails both tests below.
            var AB = Math.Sign(SignedPerpendicularDotProduct(vertexA, vertexB, pointP));
            var BC = Math.Sign(SignedPerpendicularDotProduct(vertexB, vertexC, pointP));
            var CA = Math.Sign(SignedPerpendicularDotProduct(vertexC, vertexA, pointP));

            // Looking at the dot product to determine whether the point is on the same side of all 3 lines or not.
            return (AB == 1 && BC == 1 && CA == 1) || (AB == -1 && BC == -1 && CA == -1);
        }

        /// <summary>
        /// Calculates the signed perpendicular dot product for the vector AB and the vector AC.
        /// &gt; 0 means C is "above" AB
        /// = 0 means C is on AB
        /// &lt; 0 means C is "below" AB
        /// </summary>
        private static double SignedPerpendicularDotProduct((int x, int y) vertexA,
                                                            (int x, int y) vertexB,
                                                            (int x, int y) vertexC)
        {
            // The A-minus-B order for y gives the same sign as the cross product AB × AC, so every
            // edge of a triangle wound the same way yields the same sign.
            double aby = vertexA.y - vertexB.y;
            double abx = vertexB.x - vertexA.x;
            double acx = vertexC.x - vertexA.x;
            double acy = vertexC.y - vertexA.y;

            // This is twice the signed area of ABC. Converting each difference to double first
            // avoids int overflow in the products.
            return aby * acx + abx * acy;
        }

        private static double AreaOfTriangleFromVertices((int x, int y) vertex1,
                                                         (int x, int y) vertex2,
                                                         (int x, int y) vertex3)
        {
            return Math.Abs(vertex1.y * (vertex2.x - vertex3.x) + vertex2.y * (vertex3.x - vertex1.x) +
                            vertex3.y * (vertex1.x - vertex2.x)) / 2.0;
        }

        private static bool PointLiesOnSideOfTriangle((int x, int y) vertexA,
                                                      (int x, int y) vertexB,
                                                      (int x, int y) vertexC,
                                                      (int x, int y) pointP)
        {
            return PointLiesOnSpecificSideOfTriangle(vertexA,
                                                     vertexB,
                                                     pointP) ||
                   PointLiesOnSpecificSideOfTriangle(vertexA,
                                                     vertexC,
                                                     pointP) ||
                   PointLiesOnSpecificSideOfTriangle(vertexB,
                                                     vertexC,
                                                     pointP);
        }

        private static bool PointLiesOnSpecificSideOfTriangle((int x, int y) vertex1,
                                                              (int x, int y) vertex2,
                                                              (int x, int y) pointP)
        {
            // This is exactly zero when P is collinear with the two vertices, including points
            // beyond the ends of the edge, so it tests the edge's line rather than the segment.
            return (pointP.y - vertex1.y) * (vertex2.x - vertex1.x) -
                   (pointP.x - vertex1.x) * (vertex2.y - vertex1.y) == 0;
        }
    }
}
