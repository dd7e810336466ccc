/*
 * Accumulates running sums of position, intensity, GPS time and colour for a group of points taken
 * from PointCloudData arrays, then returns their means. The constructor takes the first point and
 * AddPoint takes each further one, while GetAverage can be called at any time. A point whose first
 * three colour channels are all zero counts as uncoloured and is left out of the colour sum.
 * SetUncolouredPercentage chooses whether the colour mean divides by all points or by coloured
 * points only.
 */
using System;
using System.Linq;

namespace GarviTor.Spatial.PointClouds
{
	public class AverageCloudArrayBuilder
	{
		#region Private Members

		/// <summary>
		/// Length of the first point's RGB array; every later point is summed over this many
		/// channels.
		/// </summary>
		private readonly int m_SizeOfRgbArray;
		private RGBAveragingMethod m_RGBAveragingMethod;
		private int m_Count;
		private double m_XSum;
		private double m_YSum;
		private double m_ZSum;
		private ulong m_IntensitySum;
		private double m_TimeSum;
		private ulong[] m_RGBSum;
		private int m_CountRGB;
		/// <summary>
		/// Share of coloured points at or below which the Percentage method averages colour over
		/// all points.
		/// </summary>
		private double m_MinimumColourRatio = 1.0;

		#endregion

		public AverageCloudArrayBuilder(PointCloudData firstPoint, int index)
		{
			m_Count = 1;
			m_CountRGB = 0;
			m_XSum = firstPoint.XValues[index];
			m_YSum = firstPoint.YValues[index];
			m_ZSum = firstPoint.ZValues[index];
			m_IntensitySum = firstPoint.Intensity[index];
			m_TimeSum = firstPoint.GpsTime[index];
			m_SizeOfRgbArray = firstPoint.RGB[index].Length;
			m_RGBSum = new ulong[m_SizeOfRgbArray];
			ushort[] rgb = firstPoint.RGB[index];
			// Only the first three channels decide whether a point is coloured, so each RGB array
			// needs at least three entries.
			if (rgb[0] != 0 || rgb[1] != 0 || rgb[2] != 0)
			{
				for (int i = 0; i < m_SizeOfRgbArray; i++)
				{
					m_RGBSum[i] = firstPoint.RGB[index][i];
				}
				++m_CountRGB;
			}
		}

		/// <summary>
		/// 100 averages colour over coloured points only, and 0 over all points. A value in between
		/// sets a ratio; for example 25 gives 0.75. Of 10 points, 8 coloured (0.8) are averaged
		/// over those 8, while 7 coloured (0.7) are averaged over all 10, so the black points
		/// darken the result.
		/// </summary>
		public void SetUncolouredPercentage(double percentage)
		{
			if (percentage < 0.0 || percentage > 100.0)
			{
				throw new ArgumentOutOfRangeException("Percentage must be between 0 and 100 inclusive");
			}

			if (percentage == 100.0)
			{
				m_RGBAveragingMethod = RGBAveragingMethod.ExcludeBlack;
				m_MinimumColourRatio = 0.0;
			}
			else if (percentage == 0.0)
			{
				m_RGBAveragingMethod = RGBAveragingMethod.IncludeBlack;
				m_MinimumColourRatio = 1.0;
			}
			else
			{
				m_RGBAveragingMethod = RGBAveragingMethod.Percentage;
				m_MinimumColourRatio = (100.0 - percentage) / 100.0;
			}
		}

		public void AddPoint(PointCloudData newPoint, int index)
		{
			++m_Count;
			m_XSum += newPoint.XValues[index];
			m_YSum += newPoint.YValues[index];
			m_ZSum += newPoint.ZValues[index];
			m_IntensitySum += newPoint.Intensity[index];
			m_TimeSum += newPoint.GpsTime[index];
			ushort[] rgb = newPoint.RGB[index];
			if (rgb[0] != 0 || rgb[1] != 0 || rgb[2] != 0)
			{
				for (int i = 0; i < m_SizeOfRgbArray; i++)
				{
					m_RGBSum[i] += newPoint.RGB[index][i];
				}
				++m_CountRGB;
			}
		}

		public void GetAverage(out double averageX, out double averageY, out double averageZ, out ushort averageIntensity, out double averageTime, out ushort[] averageRGB)
		{
			// A single point's values are returned unchanged, with no division or rounding.
			if (m_Count == 1)
			{
				averageX = m_XSum;
				averageY = m_YSum;
				averageZ = m_ZSum;
				averageIntensity = (ushort)m_IntensitySum;
				averageTime = m_TimeSum;
				if (m_CountRGB == 0)
				{
					averageRGB = new ushort[3];
				}
				else
				{
					averageRGB = m_RGBSum.Select(x => (ushort)x).ToArray();
				}
			}
			else
			{
				double countMultiplier = 1.0 / m_Count;
				averageX = m_XSum * countMultiplier;
				averageY = m_YSum * countMultiplier;
				averageZ = m_ZSum * countMultiplier;
				// Math.Round rounds halves to even by default, and the cast then converts the
				// result to ushort.
				averageIntensity = (ushort)Math.Round(m_IntensitySum * countMultiplier);
				averageTime = m_TimeSum * countMultiplier;

				// With no coloured point the colour is three zeros, whatever the array length.
				if (m_CountRGB == 0)
				{
					averageRGB = new ushort[3];
				}
				else
				{
					double rgbCountMultiplier;
					switch (m_RGBAveragingMethod)
					{
						case RGBAveragingMethod.ExcludeBlack:
							rgbCountMultiplier = 1.0 / m_CountRGB;
							break;
						case RGBAveragingMethod.IncludeBlack:
							rgbCountMultiplier = countMultiplier;
							break;
						case RGBAveragingMethod.Percentage:
							// At an exact tie, where the coloured share equals the ratio, the sum
							// is divided by m_Count.
							if (m_CountRGB * countMultiplier <= m_MinimumColourRatio)
							{
								// Averaging over all points
								rgbCountMultiplier = countMultiplier;
							}
							else
							{
								// Averaging over coloured points only
								rgbCountMultiplier = (1.0 / m_CountRGB);
							}
							break;
						default:
							throw new ArgumentException("RGBAveragingMethod is not recognised");
					}
					averageRGB = new ushort[m_SizeOfRgbArray];
					for (int i = 0; i < m_SizeOfRgbArray; i++)
					{
						averageRGB[i] = (ushort)Math.Round(m_RGBSum[i] * rgbCountMultiplier);
					}
				}
			}
		}
	}
}
