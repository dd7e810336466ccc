/*
 * Holds a time span and its matching index span within a trajectory, set once by the constructor;
 * StationaryPose extends it with duration and pose.
 */
namespace GarviTor.Revo.DataProcessing
{
	public class StaticPeriod
	{
		public double StartTime { get; private set; }

		public double EndTime { get; private set; }

		public int StartIndex { get; private set; }

		public int EndIndex { get; private set; }

		public StaticPeriod(double startTime, double endTime, int startIndex, int endIndex)
		{
			StartTime = startTime;
			EndTime = endTime;
			StartIndex = startIndex;
			EndIndex = endIndex;
		}
	}
}
