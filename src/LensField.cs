/*
 * Builds and uses a lookup table of lens data indexed by zoom, iris and focus steps. The base
 * table derives one value list per axis from its items. For a requested zoom, iris and focus it
 * finds, on each axis, the lower and upper indices and their linear weights. The analyzer subclass
 * fills the table from filenames that carry indices and values. The corrector subclass holds a
 * radial correction array per item, blends the arrays at up to eight neighbouring cells, can
 * resample the result to another pitch, and spreads it over a float image by distance from the
 * centre. The XML class writes a corrector to an XElement and reads it back into a plain
 * LensFieldCorrector.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Drawing;
using System.Globalization;
using Altevan.ImageObjects;

namespace Altevan.LensField
{
    #region Generic Lens Table.

    // lens look up table.

    public class LensFieldTable
    {
        // 3D array of Items.
        // The 3D indicies are Zoom Index, Iris Index, Focus Index.

        public ILensFieldTableItem[,,] Items;

        // check the item count along the different axes.

        public int ZoomCount
        {
            get
            {
                // Items is indexed [zoom, iris, focus], so dimension 0 is the number of zoom
                // steps; an unset table reports 0 on every axis instead of throwing.
                if (Items != null) return Items.GetLength(0);
                return 0;
            }
        }

        /// <summary>
        /// Dimension 1, the iris axis, with the same 0 result for an unset table.
        /// </summary>
        public int IrisCount
        {
            get
            {
                if (Items != null) return Items.GetLength(1);
                return 0;
            }
        }

        /// <summary>
        /// Dimension 2, the focus axis.
        /// </summary>
        public int FocusCount
        {
            get
            {
                if (Items != null) return Items.GetLength(2);
                return 0;
            }
        }

        // get zoom, iris, or focus value lists.

        public List<double> ZoomList
        {
            // Builds a new list on every read by scanning the table, so each call to
            // GenerateTableInterpolators repeats this scan. Each zoom index is taken to stand for
            // one zoom value: only the first item found at that index is read, searching iris
            // first and then focus, and other items at the same index are not compared with it.
            get
            {
                List<double> result = new List<double>();

                if (Items != null)
                {
                    for (int i = 0; i < Items.GetLength(0); i++)
                    {
                        // take the value of the first item present at this index, so that list positions
                        // stay table indices; NaN marks an index that holds no item.
                        double zoom = double.NaN;

                        // The NaN test in both loop conditions ends the search at the first
                        // non-null item.
                        for (int j = 0; j < Items.GetLength(1) && double.IsNaN(zoom); j++)
                        {
                            for (int k = 0; k < Items.GetLength(2) && double.IsNaN(zoom); k++)
                            {
                                if (Items[i, j, k] != null) zoom = Items[i, j, k].Zoom;
                            }
                        }

                        // Example: with Items[1,0,0] null and Items[1,0,1].Zoom equal to 35, entry
                        // 1 is 35; if every item at zoom index 1 were null, entry 1 would be NaN.
                        result.Add(zoom);
                    }
                }

                return result;
            }
        }

        public List<double> IrisList
        {
            get
            {
                List<double> result = new List<double>();

                if (Items != null)
                {
                    // Walks dimension 1; here j runs over zoom and k over focus.
                    for (int i = 0; i < Items.GetLength(1); i++)
                    {
                        // as in ZoomList, list positions stay table indices.
                        double iris = double.NaN;

                        for (int j = 0; j < Items.GetLength(0) && double.IsNaN(iris); j++)
                        {
                            for (int k = 0; k < Items.GetLength(2) && double.IsNaN(iris); k++)
                            {
                                if (Items[j, i, k] != null) iris = Items[j, i, k].Iris;
                            }
                        }

                        result.Add(iris);
                    }
                }

                return result;
            }
        }

        public List<double> FocusList
        {
            get
            {
                List<double> result = new List<double>();

                if (Items != null)
                {
                    // Walks dimension 2; j runs over zoom and k over iris, hence the [j, k, i]
                    // indexing.
                    for (int i = 0; i < Items.GetLength(2); i++)
                    {
                        // as in ZoomList, list positions stay table indices.
                        double focus = double.NaN;

                        for (int j = 0; j < Items.GetLength(0) && double.IsNaN(focus); j++)
                        {
                            for (int k = 0; k < Items.GetLength(1) && double.IsNaN(focus); k++)
                            {
                                if (Items[j, k, i] != null) focus = Items[j, k, i].Focus;
                            }
                        }

                        result.Add(focus);
                    }
                }

                return result;
            }
        }

        // method to calculate table interpolator vaues.

        public bool GenerateTableInterpolators(double zoom, double iris, double focus,
                                                out int zoomlowerindex, out double zoomlowerfactor, out int zoomupperindex, out double zoomupperfactor,
                                                out int irislowerindex, out double irislowerfactor, out int irisupperindex, out double irisupperfactor,
                                                out int focuslowerindex, out double focuslowerfactor, out int focusupperindex, out double focusupperfactor)
        {
            // If an earlier axis fails, the && chain below stops at that axis and the later calls
            // never run, so the later axes keep these -1 and 0 markers.
            zoomlowerindex = -1;
            zoomlowerfactor = 0;
            zoomupperindex = -1;
            zoomupperfactor = 0;

            irislowerindex = -1;
            irislowerfactor = 0;
            irisupperindex = -1;
            irisupperfactor = 0;

            focuslowerindex = -1;
            focuslowerfactor = 0;
            focusupperindex = -1;
            focusupperfactor = 0;

            // Each axis gives a lower and an upper index and two weights that sum to 1.
            // GenerateCorrectionArray multiplies the three axes' weights to get the eight corner
            // weights. The result is true only when all three axes succeed.
            if (GenerateListIndices(zoom, this.ZoomList, out zoomlowerindex, out zoomlowerfactor, out zoomupperindex, out zoomupperfactor) &&
               GenerateListIndices(iris, this.IrisList, out irislowerindex, out irislowerfactor, out irisupperindex, out irisupperfactor) &&
               GenerateListIndices(focus, this.FocusList, out focuslowerindex, out focuslowerfactor, out focusupperindex, out focusupperfactor))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the two list entries that bracket value and a linear weight for each, and presumes
        /// the entries are ascending. Returns false for a null or empty list and for any factor
        /// outside 0..1. That range test also catches a NaN value, or a NaN entry at the bracket,
        /// because NaN fails every comparison.
        /// </summary>
        private static bool GenerateListIndices(double value, List<double> list, out int lowerindex, out double lowerfactor,
                                                out int upperindex, out double upperfactor)
        {
            lowerindex = -1;
            lowerfactor = 0;
            upperindex = -1;
            upperfactor = 0;

            if (list != null && list.Count > 0)
            {
                // easy cases.

                if (value <= list[0])
                {
                    // At or below the first entry the value is clamped: both indices point at
                    // entry 0 with weights 1 and 0, so the upper slot adds nothing when blended.
                    lowerindex = 0;
                    lowerfactor = 1;
                    upperindex = 0;
                    upperfactor = 0;
                    return true;
                }

                if (value >= list[list.Count - 1])
                {
                    // At or above the last entry both indices point at the last entry in the same
                    // way.
                    lowerindex = (list.Count - 1);
                    lowerfactor = 1;
                    upperindex = (list.Count - 1);
                    upperfactor = 0;
                    return true;
                }

                // Linear scan from the start: lowerindex stops at the last entry that value is at
                // or above. Example: list {1, 2, 4} and value 3; 3 >= 2 moves lowerindex to 1, and
                // 3 >= 4 fails.
                lowerindex = 0;

                while (lowerindex < (list.Count - 1) && value >= list[lowerindex + 1])
                {
                    lowerindex++;
                }

                if (lowerindex < (list.Count - 1))
                {
                    upperindex = (lowerindex + 1);
                    // Continuing the example, upperindex is 2, upperfactor is (3 - 2) / (4 - 2) =
                    // 0.5 and lowerfactor is 0.5. The scan passes entries equal to value, so the
                    // upper entry lies strictly above the lower one and, for ascending entries,
                    // the denominator is not zero.
                    upperfactor = (value - list[lowerindex]) / (list[upperindex] - list[lowerindex]);
                    lowerfactor = 1.0 - upperfactor;

                    return lowerfactor >= 0 && lowerfactor <= 1 && upperfactor >= 0 && upperfactor <= 1;
                }

                // Reached only if the scan reaches the last index without the clamp above having
                // returned; the value is then held at that entry with full weight.
                lowerfactor = 1;
                upperindex = lowerindex;
                upperfactor = 0;
                return true;
            }

            return false;
        }
    }
    #endregion

    #region Analyser Class

    /// <summary>
    /// Table whose items are built from a set of filenames, with camera and lens details stored
    /// alongside; this class builds the table and converts between filenames and indices.
    /// </summary>
    public class LensFieldAnalyzer : LensFieldTable
    {
        // lens analyzer.

        public string AnalyzerID { get; set; }

        public string CameraModel { get; set; }
        public string CameraID { get; set; }

        public double CameraPixelPitch { get; set; }
        public int CameraBitDepth { get; set; }

        public string LensModel { get; set; }
        public int LensType { get; set; }
        public string LensID { get; set; }

        public string Comment { get; set; }

        public LensFieldAnalyzer()
            : base()
        {
            this.CameraPixelPitch = 0;
            this.CameraBitDepth = 0;
            this.LensType = 0;
        }

        /// <summary>
        /// Makes two passes over the names. The first finds the largest zoom, iris and focus index
        /// so the array can be sized; the second makes one item per parsed name and stores it at
        /// its indices. Names that do not parse are skipped, and a later name with the same indices
        /// overwrites an earlier one. Returns null when no name parses.
        /// </summary>
        public static LensFieldAnalyzer CreateFromFilenames(string[] filenames)
        {
            int zoomindex;
            int irisindex;
            int focusindex;
            int zoomsize;
            int irissize;
            int focussize;
            double zoom;
            double iris;
            double focus;
            bool parsedsome;

            // parse all the filenames - count the number of items.

            zoomindex = 0;
            irisindex = 0;
            focusindex = 0;

            zoomsize = 0;
            irissize = 0;
            focussize = 0;

            zoom = 0.0;
            iris = 0;
            focus = 0;
            
            parsedsome = false;

            foreach (string filename in filenames)
            {
                if (LensFieldAnalyzer.ParseFilename(filename, out zoomindex, out irisindex, out focusindex, out zoom, out iris, out focus))
                {
                    // The sizes hold the largest index seen, so each axis gets size + 1 cells.
                    // Example: zoom indices 0, 1 and 3 give a zoom dimension of 4, and cells at
                    // index 2 stay null, which ZoomList reports as NaN.
                    if (zoomindex > zoomsize) zoomsize = zoomindex;
                    if (irisindex > irissize) irissize = irisindex;
                    if (focusindex > focussize) focussize = focusindex;

                    parsedsome = true;
                }
            }

            if (parsedsome) // create the analyzer.
            {
                LensFieldAnalyzer analyzer = new LensFieldAnalyzer();
                LensFieldAnalyzerItem item;

                // The array's runtime type is LensFieldAnalyzerItem[,,] held through the base
                // field, so by array covariance storing any other item type into analyzer.Items
                // later throws ArrayTypeMismatchException.
                analyzer.Items = new LensFieldAnalyzerItem[zoomsize + 1, irissize + 1, focussize + 1];

                foreach (string filename in filenames)
                {
                    if (LensFieldAnalyzer.ParseFilename(filename, out zoomindex, out irisindex, out focusindex, out zoom, out iris, out focus))
                    {
                        item = new LensFieldAnalyzerItem();
                        item.Filename = filename;
                        item.Zoom = zoom;
                        item.Focus = focus;
                        item.Iris = iris;
                        analyzer.Items[zoomindex, irisindex, focusindex] = item;
                    }
                }

                return analyzer;
            }

            return null;
        }


        // parse indicies and values from a filename.

        public static bool ParseFilename(string filename, out int zoomindex, out int irisindex, out int focusindex,
                                        out double zoom, out double iris, out double focus)
        {
            bool parsedzoomindex = false;
            bool parsedirisindex = false;
            bool parsedfocusindex = false;

            zoomindex = 0;
            irisindex = 0;
            focusindex = 0;
            zoom = 0.0;
            iris = 0.0;
            focus = 0.0;

            char[] delimit = { '-', '\t' };
            // The name without its extension is split on '-' and tab. Example:
            // "lens-z1-i0-f2--z12.5-i2.8-f1.5.tif" gives "lens", "z1", "i0", "f2", "", "z12.5",
            // "i2.8" and "f1.5"; the empty part and "lens" match no prefix.
            string[] nameparts = System.IO.Path.GetFileNameWithoutExtension(filename).Split(delimit);

            foreach (string part in nameparts)
            {
                if (part.StartsWith("z"))
                {
                    // The first z part that parses as an integer becomes the index (1 in the
                    // example), and each later z part overwrites the double value (12.5). A z part
                    // that fails the integer parse leaves the flag unset, so the next z part is
                    // tried as the index again. A failed double parse sets the value to 0. The
                    // prefix test is case-sensitive and both parses use the current culture.
                    if (!parsedzoomindex) parsedzoomindex = int.TryParse(part.Remove(0, 1), out zoomindex);
                    else double.TryParse(part.Remove(0, 1), out zoom);
                }

                if (part.StartsWith("i"))
                {
                    // Same rule for the "i" prefix; the example gives index 0 and value 2.8.
                    if (!parsedirisindex) parsedirisindex = int.TryParse(part.Remove(0, 1), out irisindex);
                    else double.TryParse(part.Remove(0, 1), out iris);
                }

                if (part.StartsWith("f"))
                {
                    // Same rule for "f"; the example gives index 2 and value 1.5.
                    if (!parsedfocusindex) parsedfocusindex = int.TryParse(part.Remove(0, 1), out focusindex);
                    else double.TryParse(part.Remove(0, 1), out focus);
                }
            }

            // Only the three indices are required; a name with no value parts still succeeds, with
            // zoom, iris and focus left at 0.
            return (parsedzoomindex && parsedirisindex && parsedfocusindex);
        }

        /// <summary>
        /// Builds the form that ParseFilename reads: three indices, an extra dash, then three
        /// values. Example: ("lens", 1, 0, 2, 12.5, 2.8, 1.5) gives
        /// "lens-z1-i0-f2--z12.5-i2.8-f1.5", and the doubled dash makes an empty part that the
        /// parser ignores. Zoom and iris are written with one decimal place, so 12.46 becomes 12.5,
        /// while focus uses the default format. All three values use the current culture.
        /// </summary>
        public static string GenerateFilename(string basefilename, int zoomindex, int irisindex, int focusindex,
                                                double zoom, double iris, double focus)
        {
            string result = (string)basefilename.Clone();

            result = result + "-z" + zoomindex.ToString();
            result = result + "-i" + irisindex.ToString();
            result = result + "-f" + focusindex.ToString();
            result += "-";
            result = result + "-z" + zoom.ToString("#0.0");
            result = result + "-i" + iris.ToString("#0.0");
            result = result + "-f" + focus.ToString();

            return result;
        }
    }
    #endregion

    #region Corrector Class

    /// <summary>
    /// Table whose items hold a correction array sampled every CorrectionArrayPitch units of
    /// radius. It blends those arrays for a requested lens setting and renders the result as an
    /// image.
    /// </summary>
    public class LensFieldCorrector : LensFieldTable
    {
        // lens corrector.

        public string CorrectorID { get; set; }
        public string AnalyzerID { get; set; }
        
        public string CameraModel { get; set; }
        public string CameraID { get; set; }

        public string LensModel { get; set; }
        public int LensType { get; set; }
        public string LensID { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Spacing between consecutive correction array entries. It defaults to 0, and then the
        /// resampling overload returns null unless the requested pitch is also 0.
        /// </summary>
        public double CorrectionArrayPitch { get; set; }

        // interpolation.

        public double[] GenerateCorrectionArray(double zoom, double iris, double focus)
        {
            // Blends, trilinearly, the correction arrays at the eight table corners that surround
            // the requested zoom, iris and focus. The arrays named lower hold the lower slot at
            // [0] and the upper slot at [1], so indices i, j and k of 0 or 1 pick a corner.
            // Returns null when Items is null, when any axis fails GenerateTableInterpolators, or
            // when the all-lower corner has no corrector item with an array.
            if (this.Items != null)
            {
                int[] zoomlowerindex = { 0, 0 };
                double[] zoomlowerfactor = { 0.0, 0.0 };

                int[] irislowerindex = { 0, 0 };
                double[] irislowerfactor = { 0.0, 0.0 };

                int[] focuslowerindex = { 0, 0 };
                double[] focuslowerfactor = { 0.0, 0.0 };

                int i, j, k;
                int arraylength;

                double[] correctionarray = null;

                if (this.GenerateTableInterpolators(zoom, iris, focus,
                                                    out zoomlowerindex[0], out zoomlowerfactor[0], out zoomlowerindex[1], out zoomlowerfactor[1],
                                                    out irislowerindex[0], out irislowerfactor[0], out irislowerindex[1], out irislowerfactor[1],
                                                    out focuslowerindex[0], out focuslowerfactor[0], out focuslowerindex[1], out focuslowerfactor[1]))
                {
                    // The all-lower corner must be present because its array length seeds the
                    // minimum-length search below; other corners may be null or of another item
                    // type and are skipped.
                    if (this.Items[zoomlowerindex[0], irislowerindex[0], focuslowerindex[0]] != null &&
                        this.Items[zoomlowerindex[0], irislowerindex[0], focuslowerindex[0]] is LensFieldCorrectorItem &&
                        ((LensFieldCorrectorItem)this.Items[zoomlowerindex[0], irislowerindex[0], focuslowerindex[0]]).CorrectionArray != null)
                    {
                        // get the shortest length of the correction arrays.

                        arraylength = ((LensFieldCorrectorItem)this.Items[zoomlowerindex[0], irislowerindex[0], focuslowerindex[0]]).CorrectionArray.Length;

                        // The output is cut to the shortest array among the corners present, so
                        // every index read below exists in each of them. Example: corner lengths
                        // 50, 48 and 50 give 48 entries.
                        for (i = 0; i < 2; i++)
                        {
                            for (j = 0; j < 2; j++)
                            {
                                for (k = 0; k < 2; k++)
                                {
                                    if (this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]] != null &&
                                        this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]] is LensFieldCorrectorItem &&
                                        ((LensFieldCorrectorItem)this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]]).CorrectionArray != null &&
                                        arraylength > ((LensFieldCorrectorItem)this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]]).CorrectionArray.Length)
                                    {
                                        arraylength = ((LensFieldCorrectorItem)this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]]).CorrectionArray.Length;
                                    }
                                }
                            }
                        }

                        if (arraylength > 0)
                        {
                            correctionarray = new double[arraylength];
                            double weightsum = 0.0;

                            for (i = 0; i < 2; i++)
                            {
                                for (j = 0; j < 2; j++)
                                {
                                    for (k = 0; k < 2; k++)
                                    {
                                        if (this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]] != null &&
                                            this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]] is LensFieldCorrectorItem &&
                                            ((LensFieldCorrectorItem)this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]]).CorrectionArray != null)
                                        {
                                            // A corner's weight is the product of its three axis
                                            // factors. Example: zoom factors 0.75 and 0.25, iris 1
                                            // and 0, and focus 0.5 and 0.5 give 0.75 * 1 * 0.5 =
                                            // 0.375 for the all-lower corner, and the eight
                                            // weights of a full neighbourhood sum to 1. At a table
                                            // edge both slots hold the same index with factors 1
                                            // and 0, so the repeated corner adds zero weight.
                                            weightsum += zoomlowerfactor[i] * irislowerfactor[j] * focuslowerfactor[k];

                                            for (int a = 0; a < arraylength; a++)
                                            {
                                                correctionarray[a] +=
                                                    ((LensFieldCorrectorItem)this.Items[zoomlowerindex[i], irislowerindex[j], focuslowerindex[k]]).CorrectionArray[a] *
                                                    zoomlowerfactor[i] * irislowerfactor[j] * focuslowerfactor[k];
                                            }
                                        }
                                    }
                                }
                            }

                            // a missing neighbour adds no weight, so scale back to the weights present.
                            for (int a = 0; a < arraylength; a++) correctionarray[a] /= weightsum;

                            // Example of the division above: if only corners weighted 0.375 and
                            // 0.125 are present, weightsum is 0.5 and every entry is doubled,
                            // which gives their 3:1 weighted average.
                            return correctionarray;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Blends as above, then resamples from CorrectionArrayPitch to outputarraypitch by linear
        /// interpolation. An equal pitch returns the blended array as it is. A pitch of zero or
        /// less on either side returns null, as does a failed blend.
        /// </summary>
        public double[] GenerateCorrectionArray(double zoom, double iris, double focus, double outputarraypitch)
        {
            double[] intresult = this.GenerateCorrectionArray(zoom, iris, focus);

            if (intresult != null)
            {
                if (outputarraypitch == this.CorrectionArrayPitch)
                {
                    return intresult;
                }
                else if (outputarraypitch > 0 && this.CorrectionArrayPitch > 0)
                {
                    // The output covers the same radius as the input, (Length - 1) *
                    // CorrectionArrayPitch, in steps of outputarraypitch. Example: 5 entries at
                    // pitch 2 span 8, and an output pitch of 3 gives floor(8 / 3) + 1 = 3 entries,
                    // at radii 0, 3 and 6.
                    int outputCount = ((int)Math.Floor((intresult.Length - 1) * this.CorrectionArrayPitch / outputarraypitch)) + 1;
                    double[] result = new double[outputCount];
                    double fract;

                    for (int i = 0; i < outputCount; i++)
                    {
                        // fract is the output position measured in input entries. In the example,
                        // entry 1 has fract 1.5 and takes 0.5 each of inputs 1 and 2, while entry
                        // 2 has fract 3 and copies input 3.
                        fract = i * outputarraypitch / this.CorrectionArrayPitch;

                        int lower = (int)Math.Floor(fract);
                        int upper = (int)Math.Ceiling(fract);

                        if (lower == upper) result[i] = intresult[lower];
                        else result[i] = (intresult[lower] * (upper - fract)) + (intresult[upper] * (fract - lower));
                    }

                    return result;
                }
            }

            return null;
        }

        // generate correction image.

        public Altevan.ImageObjects.Image GenerateCorrectionImage(int outputwidth, int outputheight, double outputpixelpitch, double zoom, double iris, double focus)
        {
            // Blends for the setting and renders at this table's pitch; a failed blend passes null
            // on, and the static method then returns null.
            return LensFieldCorrector.GenerateCorrectionImage(outputwidth, outputheight, outputpixelpitch, this.GenerateCorrectionArray(zoom, iris, focus), this.CorrectionArrayPitch);
        }


        // static correction image generator - the aim is to keep this fast so that correction can generated in real time.

        public static Altevan.ImageObjects.Image GenerateCorrectionImage(int outputwidth, int outputheight, double outputpixelpitch, double[] correctionarray, double correctionarraypitch)
        {
            // Writes the array as a radially symmetric float image. Each pixel takes the array
            // value at its distance from the centre, counted in pixels times outputpixelpitch and
            // read by linear interpolation. Returns null for a null or empty array.
            if (correctionarray != null && correctionarray.Length > 0)
            {
                // The pixel array is indexed [row, column], so the height comes first.
                float[,] correctionpixels = new float[outputheight, outputwidth];

                // xlower and xupper are the middle columns: for width 5 both are 2, so the centre
                // column is shared; for width 4 they are 1 and 2, and both middle columns take
                // distance zero. Rows follow the same rule.
                int xlower = (outputwidth - 1) / 2;
                int xupper = outputwidth / 2;

                int ylower = (outputheight - 1) / 2;
                int yupper = outputheight / 2;

                int j, i;

                double dist;
                double offset;
                int lower;
                int upper;

                float temp;

                // Only one quadrant of (height + 1) / 2 by (width + 1) / 2 pixels is computed, and
                // each value is mirrored into all four quadrants. For even sizes every pixel is
                // written once; for odd sizes the shared centre row and column are written more
                // than once with the same value.
                for (j = 0; j < (outputheight + 1) / 2; j++)
                {
                    for (i = 0; i < (outputwidth + 1) / 2; i++)
                    {
                        dist = Math.Sqrt(Math.Pow(i, 2.0) + Math.Pow(j, 2.0)) * outputpixelpitch;
                        // Example: the pixel at offset (3, 4) with pixel pitch 1 is at distance 5;
                        // with array pitch 2 the offset is 2.5, so the value is half of entry 2
                        // plus half of entry 3.
                        offset = dist / correctionarraypitch;
                        lower = (int)Math.Floor(offset);
                        upper = (int)Math.Ceiling(offset);

                        // Distances past the end of the array take the last entry instead of
                        // reading out of range.
                        if (upper < correctionarray.Length)
                        {
                            if (lower == upper) temp = (float)correctionarray[lower];
                            else temp = (float)((correctionarray[lower] * (upper - offset)) + ((correctionarray[upper] * (offset - lower))));
                        }
                        else
                        {
                            temp = (float)correctionarray[correctionarray.Length - 1];
                        }

                        correctionpixels[ylower - j, xlower - i] = temp;
                        correctionpixels[ylower - j, xupper + i] = temp;
                        correctionpixels[yupper + j, xlower - i] = temp;
                        correctionpixels[yupper + j, xupper + i] = temp;
                    }
                }

                Altevan.ImageObjects.Image result = new Altevan.ImageObjects.Image(outputwidth, outputheight, 1, 1, 1, Altevan.ImageObjects.PixelTypes.PixelType_Float32);
                result.SetPixels(correctionpixels);

                return result;
            }

            return null;
        }

        /// <summary>
        /// Longest correction array among all corrector items, or 0 when Items is null or no item
        /// has an array. The blend, by contrast, uses the shortest array among the corners present.
        /// </summary>
        public int LongestCorrectionArrayLength
        {
            get
            {
                int result = 0;

                if (this.Items != null)
                {
                    for (int zi = 0; zi < this.ZoomCount; zi++)
                    {
                        for (int ii = 0; ii < this.IrisCount; ii++)
                        {
                            for (int fi = 0; fi < this.FocusCount; fi++)
                            {
                                if (this.Items[zi, ii, fi] != null && this.Items[zi, ii, fi] is LensFieldCorrectorItem)
                                {
                                    LensFieldCorrectorItem item = (LensFieldCorrectorItem)this.Items[zi, ii, fi];

                                    if (item.CorrectionArray != null && item.CorrectionArray.Length > result)
                                    {
                                        result = item.CorrectionArray.Length;
                                    }
                                }
                            }
                        }
                    }
                }

                return result;
            }
        }
    }

    // corrector item class.

    public class LensFieldCorrectorItem : ILensFieldTableItem
    {
        public double Zoom { get; set; }
        public double Iris { get; set; }
        public double Focus { get; set; }

        public double[] CorrectionArray { get; set; }

        public LensFieldCorrectorItem()
        {
            // The -1 defaults mark a value as unset: the XML writer leaves out negative zoom, iris
            // and focus, and the reader keeps -1 when an element is missing or does not parse.
            this.Zoom = -1;
            this.Focus = -1;
            this.Iris = -1;

            this.CorrectionArray = null;
        }
    }

    #endregion

    #region XML Extension of Corrector Class

    /// <summary>
    /// Static XML conversion for correctors. GenerateXML writes the corrector's details and each
    /// item with its indices, and CreateFromXML reads them back into a plain LensFieldCorrector,
    /// not into this subclass.
    /// </summary>
    public class LensFieldCorrectorXML : LensFieldCorrector
    {
        // generate an xml element for one item in the corrector 3D array.

        private static XElement GenerateXML(LensFieldCorrectorItem item, XName name, int zoomindex, int irisindex, int focusindex)
        {
            // Writes one item: non-negative indices as attributes, non-negative values as
            // invariant-culture child elements, and the array as space-separated text. Returns
            // null for a null item, so empty table cells are left out.
            if (item != null)
            {
                XElement result = new XElement(name);
                XNamespace ns = name.Namespace;

                // set up indices.

                if (focusindex >= 0) result.Add(new XAttribute(XName.Get("FocusIndex"), focusindex));
                if (irisindex >= 0) result.Add(new XAttribute(XName.Get("IrisIndex"), irisindex));
                if (zoomindex >= 0) result.Add(new XAttribute(XName.Get("ZoomIndex"), zoomindex));

                // add values.

                if (item.Zoom   >= 0) result.Add(new XElement(ns + "Zoom", item.Zoom.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                if (item.Iris   >= 0) result.Add(new XElement(ns + "Iris", item.Iris.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                if (item.Focus  >= 0) result.Add(new XElement(ns + "Focus", item.Focus.ToString(CultureInfo.InvariantCulture.NumberFormat)));

                // add the correction Array.

                if (item.CorrectionArray != null && item.CorrectionArray.Length > 0)
                {
                    string temp = "";

                    for (int i = 0; i < item.CorrectionArray.Length; i++)
                    {
                        if (temp.Length > 0)
                        {
                            temp += " ";
                        }

                        // The "0.####" format keeps at most four decimal places, so a saved and
                        // reloaded array can differ: 0.123456 is saved as 0.1235. The invariant
                        // culture keeps the decimal point the same whatever the current locale.
                        temp += item.CorrectionArray[i].ToString("0.####",CultureInfo.InvariantCulture.NumberFormat);
                    }

                    result.Add(new XElement(ns + "CorrectionArray", temp));
                }

                return result;
            }

            return null;
        }


        // generate from the current Corrector.

        public static XElement GenerateXML(LensFieldCorrector corrector, XName name)
        {
            // Writes the IDs, Camera and Lens elements that are added even when empty, the comment
            // and the pitch. It then writes a CorrectionItemTable with one CorrectionItem per
            // non-null cell. Empty strings, a LensType of 0 and a pitch of zero or less are left
            // out, and a null corrector returns null.
            if (corrector != null)
            {
                XElement result = new XElement(name);
                XNamespace ns = name.Namespace;

                // add the id's

                if (!String.IsNullOrEmpty(corrector.CorrectorID)) { result.Add(new XElement(ns + "CorrectorID", corrector.CorrectorID)); }
                if (!String.IsNullOrEmpty(corrector.AnalyzerID)) { result.Add(new XElement(ns + "AnalyzerID", corrector.AnalyzerID)); }

                // add camera details.

                XElement cameradetails = new XElement(ns + "Camera");

                if (cameradetails != null)
                {
                    result.Add(cameradetails);

                    if (!String.IsNullOrEmpty(corrector.CameraModel)) { cameradetails.Add(new XElement(ns + "CameraModel", corrector.CameraModel)); }
                    if (!String.IsNullOrEmpty(corrector.CameraID)) { cameradetails.Add(new XElement(ns + "CameraID", corrector.CameraID)); }
                }

                // add lens details.

                XElement lensdetails = new XElement(ns + "Lens");

                if (lensdetails != null)
                {
                    result.Add(lensdetails);

                    if (!String.IsNullOrEmpty(corrector.LensModel)) { lensdetails.Add(new XElement(ns + "LensModel", corrector.LensModel)); }
                    if (corrector.LensType != 0) { lensdetails.Add(new XElement(ns + "LensType", corrector.LensType)); }
                    if (!String.IsNullOrEmpty(corrector.LensID)) { lensdetails.Add(new XElement(ns + "LensID", corrector.LensID)); }
                }

                // The comment is stored through LensFieldXML.ToSavedASCII, and CreateFromXML
                // passes it through LensFieldXML.FromSavedASCII on reading.
                if (!String.IsNullOrEmpty(corrector.Comment)) { result.Add(new XElement(ns + "Comment", LensFieldXML.ToSavedASCII(corrector.Comment))); }

                if (corrector.CorrectionArrayPitch > 0) { result.Add(new XElement(ns + "CorrectionArrayPitch", corrector.CorrectionArrayPitch.ToString(CultureInfo.InvariantCulture.NumberFormat))); }

                // add correction item table.

                if (corrector.Items != null)
                {
                    int zoomcount = corrector.Items.GetLength(0);
                    int iriscount = corrector.Items.GetLength(1);
                    int focuscount = corrector.Items.GetLength(2);

                    // create the correction item table element.

                    XElement correctionitemtable = new XElement(ns + "CorrectionItemTable");

                    // The counts are saved so the reader can size the array even when trailing
                    // cells are empty; a zero count is not written and reads back as 0 anyway.
                    if (focuscount > 0) correctionitemtable.Add(new XAttribute(XName.Get("FocusCount"), focuscount));
                    if (iriscount > 0) correctionitemtable.Add(new XAttribute(XName.Get("IrisCount"), iriscount));
                    if (zoomcount > 0) correctionitemtable.Add(new XAttribute(XName.Get("ZoomCount"), zoomcount));

                    result.Add(correctionitemtable);

                    // fill in the correction items.

                    for (int zi = 0; zi < zoomcount; zi++)
                    {
                        for (int ii = 0; ii < iriscount; ii++)
                        {
                            for (int fi = 0; fi < focuscount; fi++)
                            {
                                // Each cell is cast to LensFieldCorrectorItem, so every non-null
                                // item must be of that type or the cast throws
                                // InvalidCastException; null cells produce no element.
                                XElement correctionitem = LensFieldCorrectorXML.GenerateXML((LensFieldCorrectorItem)corrector.Items[zi, ii, fi], ns + "CorrectionItem", zi, ii, fi);
                                if (correctionitem != null) correctionitemtable.Add(correctionitem);
                            }
                        }
                    }
                }

                return result;
            }

            return null;
        }

        // extraction methods.
        // extract a single item at a time.

        private static LensFieldCorrectorItem CreateItemFromXML(XElement parent, XName name, int zoomindex, int irisindex, int focusindex)
        {
            // Reads one cell through LensFieldXML.FindIndexedElement for these three indices; null
            // comes back when no element is found, which leaves the cell empty.
            XNamespace ns = name.Namespace;

            XElement itemelement = LensFieldXML.FindIndexedElement(parent, name, zoomindex, irisindex, focusindex);

            if (itemelement != null)
            {
                LensFieldCorrectorItem result = new LensFieldCorrectorItem();
                XElement value;

                // get the zoom, iris etc.

                value = itemelement.Element(ns + "Zoom");

                if (value != null)
                {
                    // A missing or unparsable value keeps the -1 default set by the constructor.
                    try { result.Zoom = double.Parse(value.Value, CultureInfo.InvariantCulture.NumberFormat); }
                    catch (Exception) { }
                }

                value = itemelement.Element(ns + "Iris");

                if (value != null)
                {
                    try { result.Iris = double.Parse(value.Value, CultureInfo.InvariantCulture.NumberFormat); }
                    catch (Exception) { }
                }

                value = itemelement.Element(ns + "Focus");

                if (value != null)
                {
                    try { result.Focus = double.Parse(value.Value, CultureInfo.InvariantCulture.NumberFormat); }
                    catch (Exception) { }
                }

                // add the correction Array.

                value = itemelement.Element(ns + "CorrectionArray");

                if (value != null)
                {
                    char[] delimiter = { ' ' };
                    // Splitting on single spaces means a part that fails to parse, such as the
                    // empty part between two adjacent spaces, becomes 0.0 instead of failing the
                    // item; an empty CorrectionArray element therefore yields a one-entry array
                    // holding 0.
                    string[] parts = value.Value.Split(delimiter);

                    result.CorrectionArray = new double[parts.Length];

                    for (int i = 0; i < parts.Length; i++)
                    {
                        try { result.CorrectionArray[i] = double.Parse(parts[i], CultureInfo.InvariantCulture.NumberFormat); }
                        catch (Exception)
                        {
                            result.CorrectionArray[i] = 0.0;
                        }
                    }
                }


                return result;
            }

            return null;
        }


        // extract to a corrector object.

        public static LensFieldCorrector CreateFromXML(XElement parent, XName name)
        {
            // Reads the first child of parent with the given name; parent must not be null.
            // Missing elements leave their properties at defaults, and fields that fail to parse
            // are skipped, so the result can be partly filled. Null is returned only when that
            // child is absent.
            XElement result = parent.Element(name);

            if (result != null)
            {
                LensFieldCorrector lensfield = new LensFieldCorrector();
                XNamespace ns = name.Namespace;

                XElement value;

                value = result.Element(ns + "CorrectorID");
                if (value != null) lensfield.CorrectorID = value.Value;

                value = result.Element(ns + "AnalyzerID");
                if (value != null) lensfield.AnalyzerID = value.Value;

                // extract camera details.

                value = result.Element(ns + "Camera");

                if (value != null)
                {
                    XElement subvalue;

                    subvalue = value.Element(ns + "CameraModel");
                    if (subvalue != null)
                    {
                        lensfield.CameraModel = subvalue.Value;
                    }
                    else
                    {
                        // With no CameraModel element, a CameraType element supplies the model
                        // instead.
                        subvalue = value.Element(ns + "CameraType");
                        if (subvalue != null) lensfield.CameraModel = subvalue.Value;
                    }

                    subvalue = value.Element(ns + "CameraID");
                    if (subvalue != null) lensfield.CameraID = subvalue.Value;
                }

                // extract lens details.

                value = result.Element(ns + "Lens");

                if (value != null)
                {
                    XElement subvalue;

                    subvalue = value.Element(ns + "LensModel");
                    if (subvalue != null) lensfield.LensModel = subvalue.Value;

                    subvalue = value.Element(ns + "LensType");
                    if (subvalue != null)
                    {
                        // LensType is parsed with the current culture; text that is not an integer
                        // is kept as LensModel when no model was read, so that text is not
                        // dropped.
                        try { lensfield.LensType = int.Parse(subvalue.Value); }
                        catch
                        {
                            if (String.IsNullOrEmpty(lensfield.LensModel)) lensfield.LensModel = subvalue.Value;
                        }
                    }

                    subvalue = value.Element(ns + "LensID");
                    if (subvalue != null) lensfield.LensID = subvalue.Value;
                }

                value = result.Element(ns + "Comment");
                if (value != null) lensfield.Comment = LensFieldXML.FromSavedASCII(value.Value);

                value = result.Element(ns + "CorrectionArrayPitch");

                if (value != null)
                {
                    try { lensfield.CorrectionArrayPitch = double.Parse(value.Value, CultureInfo.InvariantCulture.NumberFormat); }
                    catch
                    {
                    }
                }


                // get the correction item table.

                value = result.Element(ns + "CorrectionItemTable");

                if (value != null)
                {
                    int zoomcount = 0;
                    int iriscount = 0;
                    int focuscount = 0;

                    try
                    {
                        // A missing or unparsable count stays 0, which makes that dimension empty,
                        // and the loops below then read nothing.
                        if (value.Attribute(XName.Get("ZoomCount")) != null)
                            zoomcount = Int32.Parse(value.Attribute(XName.Get("ZoomCount")).Value);
                    }
                    catch { }

                    try
                    {
                        if (value.Attribute(XName.Get("IrisCount")) != null)
                            iriscount = Int32.Parse(value.Attribute(XName.Get("IrisCount")).Value);
                    }
                    catch { }

                    try
                    {
                        if (value.Attribute(XName.Get("FocusCount")) != null)
                            focuscount = Int32.Parse(value.Attribute(XName.Get("FocusCount")).Value);
                    }
                    catch { }

                    // The array's runtime type is LensFieldCorrectorItem[,,], so only corrector
                    // items or null can later be stored in Items without an
                    // ArrayTypeMismatchException.
                    lensfield.Items = new LensFieldCorrectorItem[zoomcount, iriscount, focuscount];

                    // step through all indicies.

                    for (int zi = 0; zi < zoomcount; zi++)
                    {
                        for (int ii = 0; ii < iriscount; ii++)
                        {
                            for (int fi = 0; fi < focuscount; fi++)
                            {
                                // Every cell is looked up, so the work grows with the product of
                                // the three counts. Cells with no matching element stay null;
                                // GenerateCorrectionArray skips them except at the all-lower
                                // corner, where a null cell makes it return null.
                                lensfield.Items[zi, ii, fi] = LensFieldCorrectorXML.CreateItemFromXML(value, ns + "CorrectionItem", zi, ii, fi);
                            }
                        }
                    }
                }

                return lensfield;
            }

            return null;
        }
    }

    #endregion
}
