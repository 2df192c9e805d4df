/*
 * Checks the radial statistics against a parabolic 64 by 48 flat field with a known peak, and
 * against one-row images whose sample values are the given pixels. The tests cover centre finding,
 * radial lengths and sample points, the per-line and combining curve algorithms, post-processing
 * and outer-edge detection. Line samples every pixel of row 0, and Curve fixes the outer edge to
 * None so that each line is used whole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Altevan.ImageObjects;
using Xunit;
using Image = Altevan.ImageObjects.Image;
using Statistics = Altevan.LensField.LensFieldRadialStatistics;

namespace Altevan.LensField.Tests
{
    public class LensFieldRadialStatisticsTests
    {
        // a 64 by 48 flat field whose brightness falls from 200 with the square of the distance
        // from (35, 22), i.e. 3 right of and 2 above the image centre.
        private static Image FlatField()
        {
            float[,] pixels = new float[48, 64];
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // The peak is 200 at (35, 22); the darkest pixel, (0, 47), is 200 - 0.1 *
                    // (1225 + 625) = 15, so no value goes negative.
                    pixels[y, x] = (float)(200 - 0.1 * (Math.Pow(x - 35, 2) + Math.Pow(y - 22, 2)));
                }
            }
            Image image = new Image(64, 48, 1, 1, 1, PixelTypes.PixelType_Float32);
            image.SetPixels(pixels);
            return image;
        }

        // statistics of a one-row image, sampled at each pixel.
        private static Statistics Line(double sampleradius, params float[] values)
        {
            float[,] pixels = new float[1, values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                pixels[0, i] = values[i];
            }
            Image image = new Image(values.Length, 1, 1, 1, 1, PixelTypes.PixelType_Float32);
            image.SetPixels(pixels);
            // With radius 0.5 each sample's mean is its own pixel, as the exact ratios expected
            // below show.
            return new Statistics(image, Enumerable.Range(0, values.Length).Select(i => new PointF(i, 0)).ToList(), sampleradius);
        }

        private static double[] Curve(Statistics.LineAlgorithms linealgorithm, Statistics.CombineAlgorithms combinealgorithm,
                                      Statistics.PostProcessAlgorithms postprocessalgorithm, params Statistics[] lines)
        {
            return Statistics.GenerateCorrectionArray(lines.ToList(), Statistics.OuterEdgeAlgorithms.None, linealgorithm, combinealgorithm, postprocessalgorithm);
        }

        [Fact]
        public void FindCentreOffsetFindsTheBrightCentre()
        {
            Assert.True(Statistics.FindCentreOffset(FlatField(), out double centreoffsetx, out double centreoffsety));

            // The image centre is (32, 24), so the peak at (35, 22) lies 3 to the right and 2 up,
            // in y-down image coordinates.
            Assert.Equal(new[] { 3.0, -2.0 }, new[] { centreoffsetx, centreoffsety });
        }

        [Fact]
        public void LongestRadialLineIsMeasuredFallingFromTheCentre()
        {
            // Squared distances from (35, 22) to the corners are 1709, 1325, 1901 and 1517; (0,
            // 48) is farthest at about 43.6, and the length truncates to 43.
            double angle = Statistics.FindLongestRadialAngle(64, 48, 3, -2);
            int length = Statistics.FindLongestRadialLength(64, 48, 3, -2);

            // from (35, 22) to the bottom-left corner (0, 48).
            Assert.Equal(Math.Atan2(26, -35), angle, 9);
            Assert.Equal(43, length);
            Assert.Equal(43, Statistics.FindRadialLength(64, 48, 3, -2, angle));

            // Eight points spaced 43 / 8 = 5.375 apart, starting at the centre.
            List<PointF> points = Statistics.GenerateSamplePoints(64, 48, 3, -2, angle, 8, length / 8.0);
            Statistics stats = new Statistics(FlatField(), points, 2);

            Assert.Equal(new PointF(35, 22), points[0]);
            Assert.Equal(8, stats.Length);
            // The brightest mean is at index 0 and every later mean is strictly lower.
            Assert.Equal(0, stats.MeanMaxIndex);
            for (int i = 1; i < stats.Length; i++)
            {
                Assert.True(stats.MeanArray[i] < stats.MeanArray[i - 1]);
            }
        }

        [Fact]
        public void RadialLengthRunsToTheEdgeEachAngleLeavesThrough()
        {
            // Lengths run from (35, 22) to the right edge (64 - 35), the bottom (48 - 22), the
            // left (35) and the top (22); 3 PI / 2 and -PI / 2 reach the same top edge.
            Assert.Equal(new[] { 29, 26, 35, 22, 22 }, new[] { 0, Math.PI / 2, Math.PI, 3 * Math.PI / 2, -Math.PI / 2 }
                .Select(angle => Statistics.FindRadialLength(64, 48, 3, -2, angle)));
            // An offset of 40 puts the centre at x = 72, outside the 64-wide image, so the length
            // is 0.
            Assert.Equal(0, Statistics.FindRadialLength(64, 48, 40, 0, 0));
        }

        [Fact]
        public void CorrectionCurveFromFourLinesFollowsTheFalloff()
        {
            Image image = FlatField();
            // Four lines at quarter turns, each with 6 samples 4 apart, so each reaches 20 pixels,
            // within even the shortest length of 22.
            Statistics[] lines = new[] { 0, 0.5, 1, 1.5 }
                .Select(turns => new Statistics(image, Statistics.GenerateSamplePoints(64, 48, 3, -2, turns * Math.PI, 6, 4), 2))
                .ToArray();

            double[] curve = Curve(Statistics.LineAlgorithms.MeanRatio, Statistics.CombineAlgorithms.Mean, Statistics.PostProcessAlgorithms.None, lines);

            Assert.Equal(6, curve.Length);
            Assert.Equal(1.0, curve[0]);
            for (int i = 1; i < curve.Length; i++)
            {
                // At distance 4i the field is 200 - 0.1 * (4i)^2, so its ratio is 1 - 0.1 * (4i)^2
                // / 200; for i = 5 that is 0.8. The check is only to two places.
                Assert.Equal(1 - 0.1 * Math.Pow(4 * i, 2) / 200, curve[i], 2);
            }
        }

        [Fact]
        public void CorrectionCurveLineAndCombineAlgorithms()
        {
            Statistics steep = Line(0.5f, 100, 60, 20);
            Statistics shallow = Line(0.5f, 100, 80, 60);
            Statistics risingfirst = Line(0.5f, 80, 100, 50);

            // MeanRatio gives 1, 0.6, 0.2 and 1, 0.8, 0.6; Max keeps the larger ratio at each
            // point.
            Curves.AssertEqual(new[] { 1, 0.8, 0.6 }, Curve(Statistics.LineAlgorithms.MeanRatio, Statistics.CombineAlgorithms.Max, Statistics.PostProcessAlgorithms.None, steep, shallow));
            // Ratios are taken to the peak of 100: 100 gives 1 and 50 gives 0.5, and the point
            // before the peak is also set to 1.
            Curves.AssertEqual(new[] { 1, 1, 0.5 }, Curve(Statistics.LineAlgorithms.MeanRatioStartMax, Statistics.CombineAlgorithms.Mean, Statistics.PostProcessAlgorithms.None, risingfirst));
            // An empty list of lines gives null rather than a curve.
            Assert.Null(Statistics.GenerateCorrectionArray(new List<Statistics>(), Statistics.OuterEdgeAlgorithms.None,
                Statistics.LineAlgorithms.MeanRatio, Statistics.CombineAlgorithms.Mean, Statistics.PostProcessAlgorithms.None));
        }

        [Fact]
        public void CorrectionCurvePostProcessing()
        {
            // Plain ratios to the first sample would be 1, 1.25 and 0.625; Unkink yields the same
            // curve as MeanRatioStartMax above.
            Curves.AssertEqual(new[] { 1, 1, 0.5 }, Curve(Statistics.LineAlgorithms.MeanRatio, Statistics.CombineAlgorithms.Mean,
                Statistics.PostProcessAlgorithms.Unkink, Line(0.5f, 80, 100, 50)));

            double[] smoothed = Curve(Statistics.LineAlgorithms.MeanRatio, Statistics.CombineAlgorithms.Mean,
                Statistics.PostProcessAlgorithms.Smooth, Line(0.5f, 100, 100, 100, 50, 50, 50));

            // the step is softened symmetrically about its middle.
            Assert.True(smoothed[2] < 1 && smoothed[3] > 0.5);
            // The sum of 1.5 equals the unsmoothed 1 + 0.5, which shows the two sides of the step
            // moved by equal amounts.
            Assert.Equal(1.5, smoothed[2] + smoothed[3], 9);
        }

        [Fact]
        public void OuterEdgeIndexAlgorithmsEndTheCurve()
        {
            Statistics halfmean = Line(0.5f, 100, 90, 70, 40, 20);
            Statistics sdmax = Line(1, 10, 10, 10, 10, 50, 10, 10);

            // 40 is the first mean below half of the starting and peak value of 100.
            Assert.Equal(3, halfmean.OuterEdgeIndex(Statistics.OuterEdgeAlgorithms.HalfMean));
            // With None the edge is the last index.
            Assert.Equal(4, halfmean.OuterEdgeIndex(Statistics.OuterEdgeAlgorithms.None));
            // SDMax marks index 3, one before the spike at index 4.
            Assert.Equal(3, sdmax.OuterEdgeIndex(Statistics.OuterEdgeAlgorithms.SDMax));
            // An edge index of 3 keeps samples 0 through 3, so the curve has four points.
            Assert.Equal(4, Statistics.GenerateCorrectionArray(new List<Statistics> { halfmean }, Statistics.OuterEdgeAlgorithms.HalfMean,
                Statistics.LineAlgorithms.MeanRatio, Statistics.CombineAlgorithms.Mean, Statistics.PostProcessAlgorithms.None).Length);
        }
    }
}
