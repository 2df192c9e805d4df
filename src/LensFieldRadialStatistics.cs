/*
 * Measures how image brightness falls off along radial lines from a lens-field centre and turns
 * those measurements into a correction curve. Static helpers locate the bright centre, find how
 * far a ray at a given angle can run before leaving the image, and lay out sample points along it.
 * The public constructor then records min, max, mean and standard deviation inside a circle around
 * each point. GenerateCorrectionArray combines several such profiles index by index, using each
 * profile's cached peak and outer-edge indices, then optionally flattens and smooths the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Altevan.ImageObjects;
using Image = Altevan.ImageObjects.Image;

namespace Altevan.LensField
{
	public class LensFieldRadialStatistics
	{
		public enum OuterEdgeAlgorithms
		{
			None,
			SDMax,
			HalfMean
		}

		public enum PostProcessAlgorithms
		{
			None,
			Unkink,
			Smooth,
			UnkinkSmooth
		}

		public enum LineAlgorithms
		{
			MeanRatio,
			MeanRatioStartMax
		}

		public enum CombineAlgorithms
		{
			Mean,
			WeightedMean1,
			WeightedMean2,
			RMS,
			Max
		}

		/// <summary>
		/// Per-sample statistics, one entry per sample point in point order; all four arrays are
		/// allocated with the same size.
		/// </summary>
		private double[] m_MinArray;

		private double[] m_MaxArray;

		private double[] m_MeanArray;

		private double[] m_SDArray;

		/// <summary>
		/// Index of the first maximum of m_MeanArray, set as a side effect of MeanMax; -1 means not
		/// yet computed.
		/// </summary>
		private int m_CacheMeanMaxIndex = -1;

		private OuterEdgeAlgorithms m_CacheOuterEdge;

		/// <summary>
		/// Outer-edge result is cached for one algorithm at a time, and asking for another
		/// algorithm recomputes and overwrites it. The -1 start forces a first computation even for
		/// None, which is also the enum field's default.
		/// </summary>
		private int m_CacheOuterEdgeIndex = -1;

		public double[] MinArray
		{
			get
			{
				return m_MinArray;
			}
		}

		public double[] MaxArray
		{
			get
			{
				return m_MaxArray;
			}
		}

		public double[] MeanArray
		{
			get
			{
				return m_MeanArray;
			}
		}

		public double[] SDArray
		{
			get
			{
				return m_SDArray;
			}
		}

		/// <summary>
		/// Smallest of the four array lengths, so any index below it is valid in every array.
		/// </summary>
		public int Length
		{
			get
			{
				int length = m_MinArray.Length;
				if (length > m_MaxArray.Length)
				{
					length = m_MaxArray.Length;
				}
				if (length > m_MeanArray.Length)
				{
					length = m_MeanArray.Length;
				}
				if (length > m_SDArray.Length)
				{
					length = m_SDArray.Length;
				}
				return length;
			}
		}

		/// <summary>
		/// Returns 0 for a null or empty list; LengthMax below follows the same rule.
		/// </summary>
		public static int LengthMin(List<LensFieldRadialStatistics> list)
		{
			int result = 0;
			if (list != null && list.Count > 0)
			{
				result = list[0].Length;
				for (int i = 1; i < list.Count; i++)
				{
					if (result > list[i].Length)
					{
						result = list[i].Length;
					}
				}
			}
			return result;
		}

		public static int LengthMax(List<LensFieldRadialStatistics> list)
		{
			int result = 0;
			if (list != null && list.Count > 0)
			{
				result = list[0].Length;
				for (int i = 1; i < list.Count; i++)
				{
					if (result < list[i].Length)
					{
						result = list[i].Length;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads element 0 first, so a zero-length array throws IndexOutOfRangeException; the other
		/// per-profile extreme properties share this precondition.
		/// </summary>
		public double MinMin
		{
			get
			{
				double result = m_MinArray[0];
				for (int i = 1; i < m_MinArray.Length; i++)
				{
					if (result > m_MinArray[i])
					{
						result = m_MinArray[i];
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Returns 0.0 for a null or empty list, as do the other list-wide extreme helpers.
		/// </summary>
		public static double MinMinMin(List<LensFieldRadialStatistics> list)
		{
			double result = 0.0;
			if (list != null && list.Count > 0)
			{
				result = list[0].MinMin;
				for (int i = 1; i < list.Count; i++)
				{
					if (result > list[i].MinMin)
					{
						result = list[i].MinMin;
					}
				}
			}
			return result;
		}

		public double MaxMax
		{
			get
			{
				double result = m_MaxArray[0];
				for (int i = 1; i < m_MaxArray.Length; i++)
				{
					if (result < m_MaxArray[i])
					{
						result = m_MaxArray[i];
					}
				}
				return result;
			}
		}

		public static double MaxMaxMax(List<LensFieldRadialStatistics> list)
		{
			double result = 0.0;
			if (list != null && list.Count > 0)
			{
				result = list[0].MaxMax;
				for (int i = 1; i < list.Count; i++)
				{
					if (result < list[i].MaxMax)
					{
						result = list[i].MaxMax;
					}
				}
			}
			return result;
		}

		public double MeanMin
		{
			get
			{
				double result = m_MeanArray[0];
				for (int i = 1; i < m_MeanArray.Length; i++)
				{
					if (result > m_MeanArray[i])
					{
						result = m_MeanArray[i];
					}
				}
				return result;
			}
		}

		public static double MeanMinMin(List<LensFieldRadialStatistics> list)
		{
			double result = 0.0;
			if (list != null && list.Count > 0)
			{
				result = list[0].MeanMin;
				for (int i = 1; i < list.Count; i++)
				{
					if (result > list[i].MeanMin)
					{
						result = list[i].MeanMin;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Uses a strict comparison, so ties keep the earliest index; e.g. means [5, 9, 9] give 9
		/// with cached index 1.
		/// </summary>
		public double MeanMax
		{
			get
			{
				double result = m_MeanArray[0];
				m_CacheMeanMaxIndex = 0;
				for (int i = 1; i < m_MeanArray.Length; i++)
				{
					if (result < m_MeanArray[i])
					{
						result = m_MeanArray[i];
						m_CacheMeanMaxIndex = i;
					}
				}
				return result;
			}
		}

		public static double MeanMaxMax(List<LensFieldRadialStatistics> list)
		{
			double result = 0.0;
			if (list != null && list.Count > 0)
			{
				result = list[0].MeanMax;
				for (int i = 1; i < list.Count; i++)
				{
					if (result < list[i].MeanMax)
					{
						result = list[i].MeanMax;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Calls MeanMax only when no index is cached yet.
		/// </summary>
		public int MeanMaxIndex
		{
			get
			{
				if (m_CacheMeanMaxIndex < 0)
				{
					_ = MeanMax;
				}
				return m_CacheMeanMaxIndex;
			}
		}

		public double SDMin
		{
			get
			{
				double result = m_SDArray[0];
				for (int i = 1; i < m_SDArray.Length; i++)
				{
					if (result > m_SDArray[i])
					{
						result = m_SDArray[i];
					}
				}
				return result;
			}
		}

		public static double SDMinMin(List<LensFieldRadialStatistics> list)
		{
			double result = 0.0;
			if (list != null && list.Count > 0)
			{
				result = list[0].SDMin;
				for (int i = 1; i < list.Count; i++)
				{
					if (result > list[i].SDMin)
					{
						result = list[i].SDMin;
					}
				}
			}
			return result;
		}

		public double SDMax
		{
			get
			{
				double result = m_SDArray[0];
				for (int i = 1; i < m_SDArray.Length; i++)
				{
					if (result < m_SDArray[i])
					{
						result = m_SDArray[i];
					}
				}
				return result;
			}
		}

		public static double SDMaxMax(List<LensFieldRadialStatistics> list)
		{
			double result = 0.0;
			if (list != null && list.Count > 0)
			{
				result = list[0].SDMax;
				for (int i = 1; i < list.Count; i++)
				{
					if (result < list[i].SDMax)
					{
						result = list[i].SDMax;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns Length - 1 when the algorithm is None or when no index meets the chosen rule.
		/// </summary>
		public int OuterEdgeIndex(OuterEdgeAlgorithms outeredge)
		{
			if (m_CacheOuterEdge != outeredge || m_CacheOuterEdgeIndex < 0)
			{
				m_CacheOuterEdge = outeredge;
				m_CacheOuterEdgeIndex = Length - 1;
				switch (m_CacheOuterEdge)
				{
				// Picks the first index whose deviation equals the profile's largest deviation.
				case OuterEdgeAlgorithms.SDMax:
					for (int j = 0; j < Length; j++)
					{
						if (m_SDArray[j] == SDMax)
						{
							m_CacheOuterEdgeIndex = j;
							break;
						}
					}
					break;
				case OuterEdgeAlgorithms.HalfMean:
				{
					for (int i = 0; i < Length; i++)
					{
						// Picks the first index where the mean, measured above the profile
						// minimum, drops below half the min-to-max span; e.g. MinMin 10 and MaxMax
						// 110 select the first mean under 60.
						if (m_MeanArray[i] - MinMin < (MaxMax - MinMin) / 2.0)
						{
							m_CacheOuterEdgeIndex = i;
							break;
						}
					}
					break;
				}
				}
			}
			return m_CacheOuterEdgeIndex;
		}

		/// <summary>
		/// Allocates four equally sized arrays of zeros for the public constructor to fill.
		/// </summary>
		private LensFieldRadialStatistics(int size)
		{
			m_MinArray = new double[size];
			m_MaxArray = new double[size];
			m_MeanArray = new double[size];
			m_SDArray = new double[size];
			for (int i = 0; i < size; i++)
			{
				m_MinArray[i] = 0.0;
				m_MaxArray[i] = 0.0;
				m_MeanArray[i] = 0.0;
				m_SDArray[i] = 0.0;
			}
		}

		/// <summary>
		/// A null point list still yields one zeroed sample, while an empty list yields zero-length
		/// arrays that the extreme properties cannot read; a missing or uncreated image leaves
		/// every entry zero.
		/// </summary>
		public LensFieldRadialStatistics(Image image, List<PointF> samplepoints, double sampleradius)
			: this((samplepoints == null) ? 1 : samplepoints.Count)
		{
			if (image != null && image.IsCreated && samplepoints != null)
			{
				for (int i = 0; i < samplepoints.Count; i++)
				{
					// The ellipse's bounding box starts one radius up and left of the point and
					// spans twice the radius, truncated to whole pixels; e.g. radius 4.7 gives a
					// 9-by-9 box.
					Altevan.ImageObjects.Point topleft = new Altevan.ImageObjects.Point((float)(samplepoints[i].X - sampleradius), (float)(samplepoints[i].Y - sampleradius));
					image.SetROIEllipsoid(topleft, (int)(2.0 * sampleradius), (int)(2.0 * sampleradius), 0, 0, 0);
					// Writes through the array properties straight into element i of each backing
					// array.
					image.PixelStatisticsWithinROI(out MinArray[i], out MaxArray[i], out MeanArray[i], out SDArray[i]);
					// Clears the region after each sample so the next sample and any later caller
					// start with no region set.
					image.SetROINone();
				}
			}
		}

		/// <summary>
		/// Returns false, with both offsets zero, when the image is missing or no blob is found.
		/// </summary>
		public static bool FindCentreOffset(Image image, out double centreoffsetx, out double centreoffsety)
		{
			bool result = false;
			centreoffsetx = 0.0;
			centreoffsety = 0.0;
			if (image != null && image.IsCreated)
			{
				// The search circle's diameter is half the smaller dimension and it is centred on
				// the image; e.g. 640x480 gives 240 with top-left (200, 120).
				int searchsize = ((image.SizeX < image.SizeY) ? image.SizeX : image.SizeY) / 2;
				Altevan.ImageObjects.Point topleft = new Altevan.ImageObjects.Point((image.SizeX - searchsize) / 2, (image.SizeY - searchsize) / 2);
				image.SetROIEllipsoid(topleft, searchsize, searchsize, 0, 0, 0);
				double mindata;
				double maxdata;
				image.PixelRangeWithinROI(out mindata, out maxdata);
				Blobs blobs = new Blobs();
				// Passes a range covering the top quarter of the circle's pixel range; e.g. min 20
				// and max 220 give 170 to 220.
				blobs.Analyse(image, (maxdata - (maxdata - mindata) / 4.0), maxdata);
				image.SetROINone();
				// Keeps the blob whose centre of area lies nearest the image centre, comparing
				// squared distances measured from the integer half-size.
				foreach (Blob item in blobs)
				{
					if (!result)
					{
						centreoffsetx = item.CentreOfArea.x - image.SizeX / 2;
						centreoffsety = item.CentreOfArea.y - image.SizeY / 2;
						result = true;
						continue;
					}
					float offsetx = item.CentreOfArea.x - image.SizeX / 2;
					float offsety = item.CentreOfArea.y - image.SizeY / 2;
					if (Math.Pow(offsetx, 2.0) + Math.Pow(offsety, 2.0) < Math.Pow(centreoffsetx, 2.0) + Math.Pow(centreoffsety, 2.0))
					{
						centreoffsetx = offsetx;
						centreoffsety = offsety;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns 0 when the offset centre lies outside the image.
		/// </summary>
		public static int FindRadialLength(double imagewidth, double imageheight, double centreoffsetx, double centreoffsety, double angle)
		{
			int result = 0;
			if (imagewidth > Math.Abs(2.0 * centreoffsetx) && imageheight > Math.Abs(2.0 * centreoffsety))
			{
				// Corner angles are taken from the offset centre and wrapped into [0, 2π), which
				// puts them in the order right-bottom, left-bottom, left-top, right-top, so the
				// chained comparisons below select the edge the ray meets.
				double rightbottomangle = Math.Atan2(imageheight / 2.0 - centreoffsety, imagewidth / 2.0 - centreoffsetx);
				if (rightbottomangle < 0.0)
				{
					rightbottomangle += Math.PI * 2.0;
				}
				double leftbottomangle = Math.Atan2(imageheight / 2.0 - centreoffsety, -imagewidth / 2.0 - centreoffsetx);
				if (leftbottomangle < 0.0)
				{
					leftbottomangle += Math.PI * 2.0;
				}
				double lefttopangle = Math.Atan2(-imageheight / 2.0 - centreoffsety, -imagewidth / 2.0 - centreoffsetx);
				if (lefttopangle < 0.0)
				{
					lefttopangle += Math.PI * 2.0;
				}
				double righttopangle = Math.Atan2(-imageheight / 2.0 - centreoffsety, imagewidth / 2.0 - centreoffsetx);
				if (righttopangle < 0.0)
				{
					righttopangle += Math.PI * 2.0;
				}
				// Folds the angle into [0, 2π]; exactly 2π is kept and falls into the final
				// right-edge case.
				while (angle < 0.0)
				{
					angle += Math.PI * 2.0;
				}
				while (angle > Math.PI * 2.0)
				{
					angle -= Math.PI * 2.0;
				}
				// Divides the distance to the selected edge by the ray's cosine or sine; e.g.
				// 100x100 with no offset gives 50 at angle 0, and at exactly π/4 the bottom branch
				// gives floor(50 / sin(π/4)) = 70.
				if (angle < rightbottomangle)
				{
					result = (int)Math.Floor((imagewidth / 2.0 - centreoffsetx) / Math.Abs(Math.Cos(angle)));
				}
				else if (angle < leftbottomangle)
				{
					result = (int)Math.Floor((imageheight / 2.0 - centreoffsety) / Math.Abs(Math.Sin(angle)));
				}
				else if (angle < lefttopangle)
				{
					result = (int)Math.Floor((imagewidth / 2.0 + centreoffsetx) / Math.Abs(Math.Cos(angle)));
				}
				else if (angle < righttopangle)
				{
					result = (int)Math.Floor((imageheight / 2.0 + centreoffsety) / Math.Abs(Math.Sin(angle)));
				}
				else
				{
					result = (int)Math.Floor((imagewidth / 2.0 - centreoffsetx) / Math.Abs(Math.Cos(angle)));
				}
			}
			return result;
		}

		/// <summary>
		/// Distance to the farthest corner, truncated; e.g. 100x80 with offset (10, -5) gives far
		/// sides 60 and 45 and a length of 75. Returns 0 when the centre lies outside the image.
		/// </summary>
		public static int FindLongestRadialLength(double imagewidth, double imageheight, double centreoffsetx, double centreoffsety)
		{
			if (imagewidth > Math.Abs(2.0 * centreoffsetx) && imageheight > Math.Abs(2.0 * centreoffsety))
			{
				double farx = imagewidth / 2.0 + Math.Abs(centreoffsetx);
				double fary = imageheight / 2.0 + Math.Abs(centreoffsety);
				return (int)Math.Sqrt(Math.Pow(farx, 2.0) + Math.Pow(fary, 2.0));
			}
			return 0;
		}

		/// <summary>
		/// Aims toward the corner opposite the offset, in the same angle convention as
		/// FindRadialLength; zero offsets take the first branch, atan2(h/2, w/2). Returns 0 when
		/// the centre lies outside the image.
		/// </summary>
		public static double FindLongestRadialAngle(double imagewidth, double imageheight, double centreoffsetx, double centreoffsety)
		{
			double angle = 0.0;
			if (imagewidth > Math.Abs(2.0 * centreoffsetx) && imageheight > Math.Abs(2.0 * centreoffsety))
			{
				double farx = imagewidth / 2.0 + Math.Abs(centreoffsetx);
				double fary = imageheight / 2.0 + Math.Abs(centreoffsety);
				if (centreoffsetx <= 0.0 && centreoffsety <= 0.0)
				{
					angle = Math.Atan2(fary, farx);
				}
				else if (centreoffsetx >= 0.0 && centreoffsety <= 0.0)
				{
					angle = Math.Atan2(fary, -farx);
				}
				else if (centreoffsetx >= 0.0 && centreoffsety >= 0.0)
				{
					angle = Math.Atan2(-fary, -farx);
				}
				else if (centreoffsetx <= 0.0 && centreoffsety >= 0.0)
				{
					angle = Math.Atan2(-fary, farx);
				}
				while (angle < 0.0)
				{
					angle += Math.PI * 2.0;
				}
			}
			return angle;
		}

		/// <summary>
		/// The first point is the offset centre itself and each later one lies samplestep further
		/// along the angle; a samplecount of zero or less gives an empty list.
		/// </summary>
		public static List<PointF> GenerateSamplePoints(double imagewidth, double imageheight, double centreoffsetx, double centreoffsety, double angle, int samplecount, double samplestep)
		{
			List<PointF> list = new List<PointF>();
			for (int i = 0; i < samplecount; i++)
			{
				list.Add(new PointF((float)(imagewidth / 2.0 + centreoffsetx + samplestep * i * Math.Cos(angle)), (float)(imageheight / 2.0 + centreoffsety + samplestep * i * Math.Sin(angle))));
			}
			return list;
		}

		/// <summary>
		/// Returns null when the list is null or empty, or when no profile contributes at index 0.
		/// </summary>
		public static double[] GenerateCorrectionArray(List<LensFieldRadialStatistics> statslist, OuterEdgeAlgorithms outeredge, LineAlgorithms linealgorithm, CombineAlgorithms combinealgorithm, PostProcessAlgorithms postprocessalgorithm)
		{
			if (statslist != null && statslist.Count > 0)
			{
				int length = LengthMax(statslist);
				List<double> list = new List<double>();
				bool startmax = false;
				switch (linealgorithm)
				{
				case LineAlgorithms.MeanRatioStartMax:
					startmax = true;
					break;
				}
				// Walks radial indices up to the longest profile; the outer-edge test keeps
				// shorter profiles from being read past their end, since OuterEdgeIndex never
				// exceeds Length - 1.
				for (int i = 0; i < length; i++)
				{
					double falloffsum = 0.0;
					double weightsum = 0.0;
					foreach (LensFieldRadialStatistics item in statslist)
					{
						// With MeanRatioStartMax, indices up to a profile's mean peak add weight
						// but no falloff, pulling the combined curve toward 1 near the centre.
						if (startmax && i <= item.MeanMaxIndex)
						{
							switch (combinealgorithm)
							{
							case CombineAlgorithms.RMS:
							case CombineAlgorithms.Max:
							case CombineAlgorithms.Mean:
							case CombineAlgorithms.WeightedMean1:
							case CombineAlgorithms.WeightedMean2:
								weightsum += 1.0;
								break;
							}
						}
						else
						{
							if (i > item.OuterEdgeIndex(outeredge))
							{
								continue;
							}
							double falloff = 0.0;
							switch (linealgorithm)
							{
							case LineAlgorithms.MeanRatioStartMax:
							case LineAlgorithms.MeanRatio:
								// Fractional drop from the profile's peak mean; e.g. a peak of 200
								// and a mean of 150 give 0.25.
								falloff = (item.MeanMax - item.MeanArray[i]) / item.MeanMax;
								break;
							}
							switch (combinealgorithm)
							{
							case CombineAlgorithms.Mean:
								falloffsum += falloff;
								weightsum += 1.0;
								break;
							case CombineAlgorithms.WeightedMean1:
							case CombineAlgorithms.WeightedMean2:
							{
								// The weight shrinks toward the outer edge; e.g. edge 10 at index
								// 7 gives 4, or 2 under WeightedMean2.
								double weight = item.OuterEdgeIndex(outeredge) - i + 1;
								if (combinealgorithm == CombineAlgorithms.WeightedMean2)
								{
									weight = Math.Sqrt(weight);
								}
								falloffsum += falloff * weight;
								weightsum += weight;
								break;
							}
							case CombineAlgorithms.RMS:
								falloffsum += Math.Pow(falloff, 2.0);
								weightsum += 1.0;
								break;
							case CombineAlgorithms.Max:
								// Holds the smallest falloff seen, so the correction is the
								// largest among profiles; because peak-side entries have already
								// raised weightsum, the starting value of zero is replaced only by
								// a smaller falloff.
								if (weightsum == 0.0 || falloffsum > falloff)
								{
									falloffsum = falloff;
								}
								weightsum += 1.0;
								break;
							}
						}
					}
					// Stops at the first index no profile reaches, so the curve ends there even if
					// later indices would have contributors.
					if (weightsum <= 0.0)
					{
						break;
					}
					double correction = 1.0;
					switch (combinealgorithm)
					{
					case CombineAlgorithms.Mean:
					case CombineAlgorithms.WeightedMean1:
					case CombineAlgorithms.WeightedMean2:
						correction = 1.0 - falloffsum / weightsum;
						break;
					case CombineAlgorithms.RMS:
						// For falloffs 0.1 and 0.3, Mean gives 0.8, but RMS gives 1 - sqrt(0.05) ≈
						// 0.776.
						correction = 1.0 - Math.Sqrt(falloffsum / weightsum);
						break;
					case CombineAlgorithms.Max:
						correction = 1.0 - falloffsum;
						break;
					}
					list.Add(correction);
				}
				if (list.Count > 0)
				{
					double[] array = new double[list.Count];
					list.CopyTo(array);
					switch (postprocessalgorithm)
					{
					case PostProcessAlgorithms.Unkink:
					case PostProcessAlgorithms.UnkinkSmooth:
						// Sweeps from the end so each value becomes the largest of itself and all
						// later values, making the curve non-increasing; e.g. [1, 0.8, 0.85, 0.7]
						// becomes [1, 0.85, 0.85, 0.7].
						for (int k = array.Length - 2; k >= 0; k--)
						{
							if (array[k] < array[k + 1])
							{
								array[k] = array[k + 1];
							}
						}
						break;
					}
					switch (postprocessalgorithm)
					{
					case PostProcessAlgorithms.Smooth:
					case PostProcessAlgorithms.UnkinkSmooth:
						// The kernel lists the centre weight, then one weight for each distance
						// out to nine, each smaller than the last.
						return GenerateFilteredArray(array, new double[]
						{
							1.0,
							0.367879441,
							0.135335283,
							0.049787068,
							0.018315639,
							0.006737947,
							0.002478752,
							0.000911882,
							0.000335463,
							0.00012341
						});
					default:
						return array;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Applies a symmetric kernel given as the centre plus one side, normalised by its full
		/// sum; returns the input array itself when it or the kernel has fewer than two entries or
		/// the sum is zero.
		/// </summary>
		private static double[] GenerateFilteredArray(double[] inputarray, double[] kernel)
		{
			if (inputarray != null && inputarray.Length > 1 && kernel != null && kernel.Length > 1)
			{
				// The side weights count twice because each is applied to both neighbours, so the
				// weights sum to kernelsum.
				double kernelsum = kernel[0];
				for (int i = 1; i < kernel.Length; i++)
				{
					kernelsum += kernel[i] * 2.0;
				}
				if (kernelsum != 0.0)
				{
					double[] array = new double[inputarray.Length];
					for (int j = 0; j < array.Length; j++)
					{
						double sum = inputarray[j] * kernel[0];
						for (int k = 1; k < kernel.Length; k++)
						{
							// Neighbours beyond either end reuse that end's value, so a constant
							// input comes out unchanged.
							if (j - k < 0)
							{
								sum += inputarray[0] * kernel[k];
							}
							else
							{
								sum += inputarray[j - k] * kernel[k];
							}
							if (j + k >= inputarray.Length)
							{
								sum += inputarray[inputarray.Length - 1] * kernel[k];
							}
							else
							{
								sum += inputarray[j + k] * kernel[k];
							}
						}
						array[j] = sum / kernelsum;
					}
					return array;
				}
			}
			return inputarray;
		}
	}
}
