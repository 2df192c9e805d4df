/*
 * Builds two synthetic flat fields whose brightness falls off from slightly different centres at
 * different strengths, measures a radial correction curve from each, and stores them as the zoom
 * 10 and zoom 30 entries of a corrector table. The table is written to XML, read back, and asked
 * for a blended curve and a correction image at zoom 20, midway between the two zooms. Width,
 * Height and SampleStep are shared by the image builder, the measurement and the table's pitch.
 * Last, it builds an analyzer table purely from two generated capture filenames and prints its
 * XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Altevan.ImageObjects;
using Image = Altevan.ImageObjects.Image;

namespace Altevan.LensField.Example
{
    /// <summary>
    /// Measures correction curves from two synthetic flat fields, tables them by zoom, saves and
    /// reloads the table as XML and interpolates between the two zooms.
    /// </summary>
    class Program
    {
        const int Width = 160;
        const int Height = 120;
        /// <summary>
        /// Spacing in pixels between sample points on each radial line; it is also stored as the
        /// corrector's CorrectionArrayPitch, so the table's pitch matches the spacing the curves
        /// were measured at.
        /// </summary>
        const double SampleStep = 4;

        // brightness falls from 200 with the square of the distance from (centrex, centrey).
        static Image FlatField(int centrex, int centrey, double strength)
        {
            float[,] pixels = new float[Height, Width];

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    double distancesquared = Math.Pow(x - centrex, 2) + Math.Pow(y - centrey, 2);
                    // Worked example at strength 1.0: a pixel 100 from the centre has
                    // distancesquared 10000 and gets 200 * (1 - 0.4) = 120. The farthest corner
                    // from (88, 54) is (0, 119), at 11969, which gives about 104, so every pixel
                    // stays positive.
                    pixels[y, x] = (float)(200 * (1 - strength * distancesquared / 25000));
                }
            }

            Image image = new Image(Width, Height, 1, 1, 1, PixelTypes.PixelType_Float32);
            image.SetPixels(pixels);
            return image;
        }

        // eight radial lines from the optical centre, measured and combined into one curve.
        static double[] MeasureCurve(Image image)
        {
            double centreoffsetx;
            double centreoffsety;

            // The tests show this returns the peak's offset from the image centre, e.g. (3, -2)
            // for a peak at (35, 22) in a 64 by 48 image; later calls take the offset rather than
            // the absolute centre.
            LensFieldRadialStatistics.FindCentreOffset(image, out centreoffsetx, out centreoffsety);
            Console.WriteLine("centre offset: " + centreoffsetx + ", " + centreoffsety);

            List<LensFieldRadialStatistics> statslist = new List<LensFieldRadialStatistics>();

            for (int line = 0; line < 8; line++)
            {
                // Eight angles 45 degrees apart cover the whole image around the centre.
                double angle = line * Math.PI / 4;
                // Length runs to the edge the line leaves through, and angle PI / 2 points to
                // growing y. At angle 0 from x = 88 that is 160 - 88 = 72, giving 72 / 4 = 18
                // samples; the cast truncates any remainder.
                int length = LensFieldRadialStatistics.FindRadialLength(Width, Height, centreoffsetx, centreoffsety, angle);
                int samplecount = (int)(length / SampleStep);

                // The final 3 is the sample radius around each point.
                statslist.Add(new LensFieldRadialStatistics(image, LensFieldRadialStatistics.GenerateSamplePoints(Width, Height, centreoffsetx, centreoffsety, angle, samplecount, SampleStep), 3));
            }

            // With OuterEdgeAlgorithms.None each line is used to its end. MeanRatio makes each
            // line's means relative to its first sample, Mean averages the lines point by point,
            // and UnkinkSmooth then post-processes the combined curve.
            double[] curve = LensFieldRadialStatistics.GenerateCorrectionArray(statslist, LensFieldRadialStatistics.OuterEdgeAlgorithms.None,
                LensFieldRadialStatistics.LineAlgorithms.MeanRatio, LensFieldRadialStatistics.CombineAlgorithms.Mean,
                LensFieldRadialStatistics.PostProcessAlgorithms.UnkinkSmooth);

            Console.WriteLine("curve: " + Format(curve));
            return curve;
        }

        static string Format(double[] values)
        {
            // The invariant culture keeps a decimal point on every locale; "0.###" prints at most
            // three decimals, so 1 prints as "1" and 0.61234 as "0.612".
            return string.Join(" ", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        static void Main()
        {
            // the wide zoom vignettes more than the long one.

            LensFieldCorrector corrector = new LensFieldCorrector();
            corrector.CorrectorID = LensFieldXML.GenerateItemIDFromTime12(DateTime.Now);
            corrector.LensModel = "example lens";
            corrector.CorrectionArrayPitch = SampleStep;
            // The table is indexed [zoom, iris, focus]: two zooms, one iris and one focus setting.
            corrector.Items = new LensFieldCorrectorItem[2, 1, 1];
            corrector.Items[0, 0, 0] = new LensFieldCorrectorItem { Zoom = 10, Iris = 2.8, Focus = 1, CorrectionArray = MeasureCurve(FlatField(88, 54, 1.0)) };
            corrector.Items[1, 0, 0] = new LensFieldCorrectorItem { Zoom = 30, Iris = 2.8, Focus = 1, CorrectionArray = MeasureCurve(FlatField(84, 58, 0.4)) };

            XElement correctorxml = LensFieldCorrectorXML.GenerateXML(corrector, "LensFieldCorrector");
            Console.WriteLine(correctorxml);

            // CreateFromXML is given a parent and the name of the child to read, so the generated
            // element is wrapped in a Root element first.
            LensFieldCorrector loaded = LensFieldCorrectorXML.CreateFromXML(new XElement("Root", correctorxml), "LensFieldCorrector");
            // Zoom 20 lies halfway between 10 and 30, so each stored curve is weighted 0.5; if the
            // curves differ in length, the tests show the blend takes the shorter.
            Console.WriteLine("curve at zoom 20: " + Format(loaded.GenerateCorrectionArray(20, 2.8, 1)));

            double min;
            double max;
            // The third argument, 1, is the distance between pixels in the units of the curve's
            // pitch.
            Image correctionimage = loaded.GenerateCorrectionImage(Width, Height, 1, 20, 2.8, 1);
            // No region of interest is set, so min and max cover every pixel of the image.
            correctionimage.PixelRangeWithinROI(out min, out max);
            Console.WriteLine("correction image at zoom 20: " + correctionimage.SizeX + " x " + correctionimage.SizeY + ", values " + Format(new[] { min, max }));

            // an analyzer table from the capture names of the two flat fields.

            string[] filenames =
            {
                LensFieldAnalyzer.GenerateFilename("flat", 0, 0, 0, 10, 2.8, 1) + ".tif",
                LensFieldAnalyzer.GenerateFilename("flat", 1, 0, 0, 30, 2.8, 1) + ".tif"
            };
            // Each name carries the zoom, iris and focus indices followed by their values;
            // CreateFromFilenames places each parsed item at those indices and returns null if no
            // name parses.
            Console.WriteLine(LensFieldAnalyzerXML.GenerateXML(LensFieldAnalyzer.CreateFromFilenames(filenames), "LensFieldAnalyzer"));
        }
    }
}
