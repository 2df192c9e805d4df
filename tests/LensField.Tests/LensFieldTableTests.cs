/*
 * Exercises the lens tables. The tests build an analyzer from capture filenames and round-trip
 * analyzers and correctors through XML. They also cover the saved-ASCII escaping, the zoom, iris
 * and focus interpolators, blending and resampling of correction arrays, the correction image, and
 * time-based item IDs. Shared helpers build single items, a two-zoom corrector with a pitch of 2,
 * and a set of capture names that includes one name that does not parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Altevan.ImageObjects;
using Xunit;

namespace Altevan.LensField.Tests
{
    public class LensFieldTableTests
    {
        private static LensFieldCorrectorItem CorrectorItem(double zoom, double iris, double focus, params double[] correctionarray)
        {
            return new LensFieldCorrectorItem { Zoom = zoom, Iris = iris, Focus = focus, CorrectionArray = correctionarray };
        }

        // zooms 10 and 30 at one iris and focus setting.
        private static LensFieldCorrector TwoZoomCorrector(double[] zoom10array, double[] zoom30array)
        {
            LensFieldCorrector corrector = new LensFieldCorrector();
            // A pitch of 2 means curve index i stands for distance 2i; the resampling and
            // correction-image tests rely on it.
            corrector.CorrectionArrayPitch = 2;
            corrector.Items = new LensFieldCorrectorItem[2, 1, 1];
            corrector.Items[0, 0, 0] = CorrectorItem(10, 2.8, 1, zoom10array);
            corrector.Items[1, 0, 0] = CorrectorItem(30, 2.8, 1, zoom30array);
            return corrector;
        }

        private static string[] CaptureFilenames(string folder)
        {
            // The second name carries indices 1, 0, 1, which makes the table 2 by 1 by 2;
            // notes.txt does not parse and is skipped.
            return new[]
            {
                Path.Combine(folder, LensFieldAnalyzer.GenerateFilename("flat", 0, 0, 0, 10, 2.8, 1) + ".tif"),
                Path.Combine(folder, LensFieldAnalyzer.GenerateFilename("flat", 1, 0, 1, 30, 2.8, 5) + ".tif"),
                Path.Combine(folder, "notes.txt"),
            };
        }

        [Fact]
        public void CreateFromFilenamesTablesCapturesAndSkipsOtherNames()
        {
            string[] filenames = CaptureFilenames("captures");

            LensFieldAnalyzer analyzer = LensFieldAnalyzer.CreateFromFilenames(filenames);

            // The counts come from the indices in the names, each dimension being its highest
            // index plus one.
            Assert.Equal(new[] { 2, 1, 2 }, new[] { analyzer.ZoomCount, analyzer.IrisCount, analyzer.FocusCount });
            LensFieldAnalyzerItem item = (LensFieldAnalyzerItem)analyzer.Items[1, 0, 1];
            Assert.Equal(new[] { 30, 2.8, 5 }, new[] { item.Zoom, item.Iris, item.Focus });
            Assert.Equal(filenames[1], item.Filename);
            // No name addressed cell [0, 0, 1], so it stays null.
            Assert.Null(analyzer.Items[0, 0, 1]);
            // Neither name has the generated form, so no item is found and the result is null.
            Assert.Null(LensFieldAnalyzer.CreateFromFilenames(new[] { "notes.txt", "flat-z1.tif" }));
        }

        [Fact]
        public void AnalyzerXmlRoundTripsSettingsCommentAndTable()
        {
            LensFieldAnalyzer analyzer = LensFieldAnalyzer.CreateFromFilenames(CaptureFilenames("captures"));
            analyzer.AnalyzerID = "261213090503";
            analyzer.CameraModel = "C1";
            analyzer.CameraID = "cam-7";
            analyzer.CameraPixelPitch = 0.0055;
            analyzer.CameraBitDepth = 12;
            analyzer.LensModel = "L1";
            analyzer.LensType = 3;
            analyzer.LensID = "lens-9";
            // The newline and tab must survive the saved-ASCII escaping in the XML.
            analyzer.Comment = "first line\nsecond\tcolumn";

            XElement parent = new XElement("Root", LensFieldAnalyzerXML.GenerateXML(analyzer, "LensFieldAnalyzer"));
            // Parsing the output text again forces every value through its string form. The third
            // argument becomes the folder of each loaded filename, so "captures" is replaced by
            // "images".
            LensFieldAnalyzer loaded = LensFieldAnalyzerXML.CreateFromXML(XElement.Parse(parent.ToString()), "LensFieldAnalyzer", "images");

            Assert.Equal(new object[] { "261213090503", "C1", "cam-7", 0.0055, 12, "L1", 3, "lens-9", "first line\nsecond\tcolumn" },
                         new object[] { loaded.AnalyzerID, loaded.CameraModel, loaded.CameraID, loaded.CameraPixelPitch, loaded.CameraBitDepth,
                                        loaded.LensModel, loaded.LensType, loaded.LensID, loaded.Comment });
            Assert.Equal(new[] { 2, 1, 2 }, new[] { loaded.ZoomCount, loaded.IrisCount, loaded.FocusCount });
            LensFieldAnalyzerItem item = (LensFieldAnalyzerItem)loaded.Items[1, 0, 1];
            Assert.Equal(new[] { 30, 2.8, 5 }, new[] { item.Zoom, item.Iris, item.Focus });
            Assert.Equal(Path.Combine("images", Path.GetFileName(CaptureFilenames("captures")[1])), item.Filename);
            Assert.Null(loaded.Items[0, 0, 1]);
        }

        [Fact]
        public void SourceImageWithoutFilenameLoadsAsNull()
        {
            XElement parent = new XElement("Root", LensFieldAnalyzerXML.GenerateXML(LensFieldAnalyzer.CreateFromFilenames(CaptureFilenames("")), "A"));
            // The first SourceImage element is item [0, 0, 0]; without its Filename it loads as
            // null while the others still load.
            parent.Descendants("SourceImage").First().Element("Filename").Remove();

            LensFieldAnalyzer loaded = LensFieldAnalyzerXML.CreateFromXML(parent, "A", "images");

            Assert.Null(loaded.Items[0, 0, 0]);
            Assert.NotNull(loaded.Items[1, 0, 1]);
        }

        [Fact]
        public void SavedAsciiKeepsRealBackslashesBeforeNAndT()
        {
            string text = "C:\\new\\table\tend\r\n";

            // Each real backslash is doubled, so "\\n" in the saved text can't be confused with
            // the escape for a newline; tab, CR and LF become \t, \r and \n, and an empty string
            // gives null.
            Assert.Equal("C:\\\\new\\\\table\\tend\\r\\n", LensFieldXML.ToSavedASCII(text));
            Assert.Equal(text, LensFieldXML.FromSavedASCII(LensFieldXML.ToSavedASCII(text)));
            Assert.Null(LensFieldXML.ToSavedASCII(""));
        }

        [Fact]
        public void TableInterpolatorsGiveNeighboursAndFactors()
        {
            LensFieldCorrector corrector = new LensFieldCorrector();
            corrector.Items = new LensFieldCorrectorItem[3, 2, 1];
            for (int zoomindex = 0; zoomindex < 3; zoomindex++)
            {
                for (int irisindex = 0; irisindex < 2; irisindex++)
                {
                    // The table has zooms 10, 20, 30 and irises 2 and 4.
                    corrector.Items[zoomindex, irisindex, 0] = CorrectorItem(10 * (zoomindex + 1), 2 + 2 * irisindex, 1);
                }
            }

            // a missing first item leaves the other items' indices in place.
            corrector.Items[0, 0, 0] = null;

            // Zoom 25 lies between 20 and 30 at index 1 and 2, weighted 0.5 each. Iris 3.5 lies
            // between 2 and 4, giving the lower (4 - 3.5) / 2 = 0.25 and the upper 0.75. With a
            // single focus both focus indices are 0, with weights 1 and 0.
            Assert.True(corrector.GenerateTableInterpolators(25, 3.5, 1,
                out int zl, out double zlf, out int zu, out double zuf,
                out int il, out double ilf, out int iu, out double iuf,
                out int fl, out double flf, out int fu, out double fuf));

            Assert.Equal(new double[] { 1, 0.5, 2, 0.5 }, new double[] { zl, zlf, zu, zuf });
            Assert.Equal(new double[] { 0, 0.25, 1, 0.75 }, new double[] { il, ilf, iu, iuf });
            Assert.Equal(new double[] { 0, 1, 0, 0 }, new double[] { fl, flf, fu, fuf });
        }

        [Fact]
        public void TableInterpolatorsClampOutsideTheTableAndFailWhenEmpty()
        {
            LensFieldCorrector corrector = TwoZoomCorrector(new double[] { 1 }, new double[] { 1 });

            // Zoom 50 is above the last entry of 30, so both indices clamp to 1 with the lower
            // weight 1.
            corrector.GenerateTableInterpolators(50, 0, 1, out int zl, out double zlf, out int zu, out double zuf,
                out _, out _, out _, out _, out _, out _, out _, out _);
            Assert.Equal(new double[] { 1, 1, 1, 0 }, new double[] { zl, zlf, zu, zuf });

            corrector.GenerateTableInterpolators(5, 0, 1, out zl, out zlf, out zu, out zuf,
                out _, out _, out _, out _, out _, out _, out _, out _);
            // Zoom 5 is below 10 and clamps to index 0.
            Assert.Equal(new double[] { 0, 1, 0, 0 }, new double[] { zl, zlf, zu, zuf });

            // A corrector with no items can't interpolate and returns false.
            Assert.False(new LensFieldCorrector().GenerateTableInterpolators(5, 0, 1, out _, out _, out _, out _,
                out _, out _, out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void CorrectionArrayBlendsNeighboursAndResamplesToAPitch()
        {
            LensFieldCorrector corrector = TwoZoomCorrector(new[] { 1, 0.8, 0.6 }, new[] { 1, 0.6, 0.2 });

            // Zoom 25 weights zoom 10 by 0.25 and zoom 30 by 0.75: 0.25 * 0.8 + 0.75 * 0.6 = 0.65
            // and 0.25 * 0.6 + 0.75 * 0.2 = 0.3.
            Curves.AssertEqual(new[] { 1, 0.65, 0.3 }, corrector.GenerateCorrectionArray(25, 2.8, 1));
            // Resampling from pitch 2 to pitch 1 adds linear midpoints: (1 + 0.65) / 2 = 0.825 and
            // (0.65 + 0.3) / 2 = 0.475.
            Curves.AssertEqual(new[] { 1, 0.825, 0.65, 0.475, 0.3 }, corrector.GenerateCorrectionArray(25, 2.8, 1, 1));

            // a missing neighbour leaves the blend to the weights of those present.
            corrector.Items = new LensFieldCorrectorItem[2, 2, 1];
            corrector.Items[0, 0, 0] = CorrectorItem(10, 2, 1, 1, 0.8);
            corrector.Items[1, 0, 0] = CorrectorItem(30, 2, 1, 1, 0.6);
            corrector.Items[0, 1, 0] = CorrectorItem(10, 4, 1, 1, 0.4);
            // Zoom 20 and iris 3 each split 0.5 and 0.5, so the three present items weigh 0.25
            // each. The sum 0.25 * (0.8 + 0.6 + 0.4) = 0.45 is divided by the weight present,
            // 0.75, giving 0.6.
            Curves.AssertEqual(new[] { 1, 0.6 }, corrector.GenerateCorrectionArray(20, 3, 1));
        }

        [Fact]
        public void BlendedCurvesTakeTheShortestLengthAndNeedAPositivePitch()
        {
            LensFieldCorrector corrector = TwoZoomCorrector(new[] { 1, 0.8, 0.6 }, new[] { 1, 0.6 });

            // Blending curves of 3 and 2 points keeps only 2.
            Assert.Equal(2, corrector.GenerateCorrectionArray(20, 2.8, 1).Length);
            // A pitch of zero or below gives null.
            Assert.Null(corrector.GenerateCorrectionArray(20, 2.8, 1, 0));
            Assert.Null(corrector.GenerateCorrectionArray(20, 2.8, 1, -1));
        }

        [Fact]
        public void CorrectionImageTakesTheCurveAtEachPixelsDistance()
        {
            // Both zooms share one curve, so the blend at zoom 20 is that curve.
            LensFieldCorrector corrector = TwoZoomCorrector(new[] { 1, 0.8, 0.6 }, new[] { 1, 0.8, 0.6 });

            // pixels are 2 apart, as are the curve's points.
            Image image = corrector.GenerateCorrectionImage(5, 4, 2, 20, 2.8, 1);

            Assert.Equal(new[] { 5, 4 }, new[] { image.SizeX, image.SizeY });
            image.PixelRangeWithinROI(out double min, out double max);
            // The centre pixel takes 1. The corners lie about 2.8 pixels out, index 2.8 at pitch
            // 2, past the last point, yet no pixel falls below its value of 0.6.
            Curves.AssertEqual(new[] { 0.6, 1 }, new[] { min, max });

            // pixel (3, 3) lies one pixel right of and below the centre (2, 2).
            image.SetROIEllipsoid(new Point(2.5f, 2.5f), 1, 1, 0, 0, 0);
            // The box from (2.5, 2.5) of size 1 makes an ellipse of radius 0.5 centred on (3, 3),
            // which holds only that pixel.
            image.PixelStatisticsWithinROI(out min, out max, out double mean, out double sd);
            // Pixel (3, 3) lies sqrt 2 pixels out, distance 2 sqrt 2, which is index sqrt 2
            // between points 1 and 2; that gives 0.8 + (sqrt 2 - 1) * (0.6 - 0.8).
            Assert.Equal(0.8 - 0.2 * (Math.Sqrt(2) - 1), mean, 6);
        }

        [Fact]
        public void CorrectorXmlRoundTripsSettingsPitchAndCurves()
        {
            LensFieldCorrector corrector = TwoZoomCorrector(new[] { 1, 0.8, 0.6 }, new[] { 1, 0.61234 });
            corrector.CorrectorID = "c1";
            corrector.AnalyzerID = "a1";
            corrector.CameraModel = "C1";
            corrector.CameraID = "cam-7";
            corrector.LensModel = "L1";
            corrector.LensType = 3;
            corrector.LensID = "lens-9";
            corrector.Comment = "line\nnext";

            XElement parent = new XElement("Root", LensFieldCorrectorXML.GenerateXML(corrector, "LensFieldCorrector"));
            LensFieldCorrector loaded = LensFieldCorrectorXML.CreateFromXML(XElement.Parse(parent.ToString()), "LensFieldCorrector");

            Assert.Equal(new object[] { "c1", "a1", "C1", "cam-7", "L1", 3, "lens-9", "line\nnext", 2.0 },
                         new object[] { loaded.CorrectorID, loaded.AnalyzerID, loaded.CameraModel, loaded.CameraID, loaded.LensModel,
                                        loaded.LensType, loaded.LensID, loaded.Comment, loaded.CorrectionArrayPitch });
            Assert.Equal(new[] { 2, 1, 1 }, new[] { loaded.ZoomCount, loaded.IrisCount, loaded.FocusCount });
            LensFieldCorrectorItem item = (LensFieldCorrectorItem)loaded.Items[1, 0, 0];
            Assert.Equal(new[] { 30, 2.8, 1 }, new[] { item.Zoom, item.Iris, item.Focus });
            // 0.61234 reloads as 0.6123, so curve values are kept to four decimal places in the
            // XML.
            Assert.Equal(new[] { 1, 0.6123 }, item.CorrectionArray);
            Assert.Equal(new[] { 1, 0.8, 0.6 }, ((LensFieldCorrectorItem)loaded.Items[0, 0, 0]).CorrectionArray);
        }

        [Fact]
        public void ItemIdFromTimeIsYYMMDDHHMMSS()
        {
            // Two digits each of year, month, day, hour, minute and second, zero-padded to 12
            // characters.
            Assert.Equal("261213090503", LensFieldXML.GenerateItemIDFromTime12(new DateTime(2026, 12, 13, 9, 5, 3)));
        }
    }
}
