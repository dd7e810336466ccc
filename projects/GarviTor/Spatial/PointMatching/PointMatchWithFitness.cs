/*
 * Pairs a reference and comparison point like MatchedPoint, adding a fixed fitness score.
 */
namespace GarviTor.Spatial.PointMatching
{
	public class PointMatchWithFitness : MatchedPoint
	{
		public double Fitness { get; }

		public PointMatchWithFitness(GeoXYZDataPoint referencePoint, GeoXYZDataPoint comparisonPoint, double fitness) : base(referencePoint, comparisonPoint)
		{
			Fitness = fitness;
		}
	}
}
