/*
 * Converts a LensFieldAnalyzer to an XElement tree and back. The public GenerateXML writes
 * AnalyzerID, a Camera group, a Lens group and an escaped Comment. It then writes a
 * SourceImageTable whose count attributes record the three dimensions of Items, and calls the
 * private per-item GenerateXML for every cell, tagging each SourceImage with its zoom, iris and
 * focus indices. CreateFromXML reverses this: it reads the counts, allocates a fresh Items array
 * of that shape, and fills each cell through CreateItemFromXML, which finds the matching
 * SourceImage by its index attributes. Image filenames are saved without their folder, so the
 * loader must be given the folder that holds the images.
 */
using System;
using System.Globalization;

using System.Windows;

using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq; // in System.Xml.Linq.dll

namespace Altevan.LensField
{
    /// <summary>
    /// Static object methods for saving and loading lens field analyzer data in XML format.
    /// http://msdn.microsoft.com/en-gb/library/we3e4c75(v=vs.95).aspx#xtxml (Language-Integrated Query (LINQ) (C#)) 
    /// </summary>
    /// <remarks>classes XObject,XElement, and XAttribute in XNode, XElement </remarks>
    public class LensFieldAnalyzerXML : LensFieldAnalyzer
    {
        /// <summary>
        /// Returns null for a null cell, and the caller then skips it. Index attributes are written
        /// only when non-negative. Zoom, Iris and Focus are written only when at least 0, and
        /// ExposureTime only when above 0, so a negative setting is treated as absent. On load,
        /// such a field keeps the value a new item starts with.
        /// </summary>
        private static XElement GenerateXML(LensFieldAnalyzerItem sourceimage, XName name, int zoomindex, int irisindex, int focusindex)
        {
            if (sourceimage != null)
            {
                XElement root = new XElement(name);
                // Child elements reuse the namespace of the element name so that the reader's nmsp
                // + "..." lookups find them; the index attributes are left unqualified.
                XNamespace nmsp = name.Namespace;
                
                if (focusindex >= 0)
                {
                    root.Add(new XAttribute("FocusIndex", focusindex));
                }
                if (irisindex >= 0)
                {
                    root.Add(new XAttribute("IrisIndex", irisindex));
                }
                if (zoomindex >= 0)
                {
                    root.Add(new XAttribute("ZoomIndex", zoomindex));
                }
                
                if (!String.IsNullOrEmpty(sourceimage.Filename))
                {
                    // Only the name part is stored, so "C:\shots\z0.tif" is saved as "z0.tif";
                    // CreateItemFromXML joins it back onto the folder passed at load time.
                    root.Add(new XElement(nmsp + "Filename", Path.GetFileName(sourceimage.Filename)));
                }

                // Custom members
                if (sourceimage.Zoom >= 0.0)
                {
                    // Invariant formatting always writes a dot separator, so 1.5 is saved as "1.5"
                    // even under a locale that uses a comma, matching the invariant Parse used on
                    // load.
                    root.Add(new XElement(nmsp + "Zoom", sourceimage.Zoom.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                }
                if (sourceimage.Iris >= 0.0)
                {
                    root.Add(new XElement(nmsp + "Iris", sourceimage.Iris.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                }
                if (sourceimage.ExposureTime > 0.0)
                {
                    root.Add(new XElement(nmsp + "ExposureTime", sourceimage.ExposureTime.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                }
                if (sourceimage.Focus >= 0.0)
                {
                    root.Add(new XElement(nmsp + "Focus", sourceimage.Focus.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                }

                return root;
            }
            return null;
        }

        /// <summary>
        /// Write the analyzer settings and its source image table as a new element.
        /// </summary>
        /// <param name="analyzer"></param>
        /// <returns>XElement</returns>
        /// http://msdn.microsoft.com/en-us/library/system.xml.linq.xelement(v=vs.100).aspx
        public static XElement GenerateXML(LensFieldAnalyzer analyzer, XName name)
        {
            // Returns null for a null analyzer. Camera and Lens elements are added even when all
            // their fields are empty, while the other values are written only when non-empty or
            // positive.
            if (analyzer != null)
            {  
                XElement root = new XElement(name);
                XNamespace nmsp = name.Namespace;

                if (!String.IsNullOrEmpty(analyzer.AnalyzerID))
                {
                    root.Add(new XElement(nmsp + "AnalyzerID", analyzer.AnalyzerID));
                }

                XElement cameraelement = new XElement(nmsp+"Camera");
                if (cameraelement != null)
                {
                    root.Add(cameraelement);
                    if (!String.IsNullOrEmpty(analyzer.CameraModel))
                    {
                        cameraelement.Add(new XElement(nmsp + "CameraModel", analyzer.CameraModel));
                    }
                    if (!String.IsNullOrEmpty(analyzer.CameraID))
                    {
                        cameraelement.Add(new XElement(nmsp + "CameraID", analyzer.CameraID));
                    }
                    if (analyzer.CameraPixelPitch > 0.0)
                    {
                        cameraelement.Add(new XElement(nmsp + "CameraPixelPitch", analyzer.CameraPixelPitch.ToString(CultureInfo.InvariantCulture.NumberFormat)));
                    }
                    if (analyzer.CameraBitDepth > 0)
                    {
                        cameraelement.Add(new XElement(nmsp + "CameraBitDepth", analyzer.CameraBitDepth.ToString()));
                    }
                }
                XElement lenselement = new XElement(nmsp + "Lens");
                if (lenselement != null)
                {
                    root.Add(lenselement);
                    if (!String.IsNullOrEmpty(analyzer.LensModel))
                    {
                        lenselement.Add(new XElement(nmsp + "LensModel", analyzer.LensModel));
                    }
                    // A LensType of 0 is treated as unset and is not written, so it reads back as
                    // whatever a new analyzer holds.
                    if (analyzer.LensType != 0)
                    {
                        lenselement.Add(new XElement(nmsp + "LensType", analyzer.LensType));
                    }
                    if (!String.IsNullOrEmpty(analyzer.LensID))
                    {
                        lenselement.Add(new XElement(nmsp + "LensID", analyzer.LensID));
                    }
                } 

                if (!String.IsNullOrEmpty(analyzer.Comment))
                {
                    // Escaping keeps backslashes, line breaks and tabs as printable pairs; for
                    // example, a newline becomes a backslash followed by n. FromSavedASCII
                    // reverses this when loading.
                    root.Add(new XElement(nmsp + "Comment", LensFieldXML.ToSavedASCII(analyzer.Comment)));
                }

                // Items is read as a three-dimensional array indexed [zoom, iris, focus];
                // GetLength returns the size of each dimension in that order.
                if (analyzer.Items != null)
                {
                    int zoomCount = analyzer.Items.GetLength(0);
                    int irisCount = analyzer.Items.GetLength(1);
                    int focusCount = analyzer.Items.GetLength(2);

                    XElement tableelement = new XElement(nmsp + "SourceImageTable");
                    // A zero count is not written. The loader treats a missing count as 0, so an
                    // empty dimension round-trips as empty.
                    if (focusCount > 0)
                    {
                        tableelement.Add(new XAttribute("FocusCount", focusCount));
                    }
                    if (irisCount > 0)
                    {
                        tableelement.Add(new XAttribute("IrisCount", irisCount));
                    }
                    if (zoomCount > 0)
                    {
                        tableelement.Add(new XAttribute("ZoomCount", zoomCount));
                    }

                    root.Add(tableelement);
                    // The loops visit cells zoom-first, so a 2×3×4 table yields up to 24
                    // SourceImage elements. Because the reader locates each cell by its index
                    // attributes, neither the order nor gaps left by null cells matter.
                    for (int zoomindex = 0; zoomindex < zoomCount; zoomindex++)
                    {
                        for (int irisindex = 0; irisindex < irisCount; irisindex++)
                        {
                            for (int focusindex = 0; focusindex < focusCount; focusindex++)
                            {
                                // The explicit cast throws InvalidCastException if a cell holds an
                                // object that is not a LensFieldAnalyzerItem.
                                XElement element = GenerateXML((LensFieldAnalyzerItem)analyzer.Items[zoomindex, irisindex, focusindex], nmsp + "SourceImage", zoomindex, irisindex, focusindex);
                                if (element != null)
                                {
                                    tableelement.Add(element);
                                }
                            }
                        }
                    }
                }


                return root;
            }
            return null;
        }

        /// <summary>
        /// Returns null, and so leaves the cell empty, when no SourceImage carries these three
        /// indices or when the match has no Filename. A numeric field that is missing or fails to
        /// parse is skipped silently, so the item keeps its starting value for that field.
        /// </summary>
        private static LensFieldAnalyzerItem CreateItemFromXML(XElement parent, XName name, int zoomindex, int irisindex, int focusindex, string imagefilepath)
        {
            XNamespace nmsp = name.Namespace;

            // FindIndexedElement scans every SourceImage child in turn, so a full load does about
            // cells × elements comparisons. Its int casts need all three index attributes on each
            // element it checks before a match.
            XElement element = LensFieldXML.FindIndexedElement(parent, name, zoomindex, irisindex, focusindex);

            if (element != null)
            {
                LensFieldAnalyzerItem item = new LensFieldAnalyzerItem();

                XElement filenameelement = element.Element(nmsp + "Filename");
                if (filenameelement == null)
                {
                    return null; // Require a filename to proceed
                }
                // Path.Combine joins the folder and the stored name; "D:\data" with "z0.tif" gives
                // "D:\data\z0.tif".
                item.Filename = Path.Combine(imagefilepath,filenameelement.Value);

                XElement zoomelement = element.Element(nmsp + "Zoom");
                if (zoomelement != null)
                {
                    // A value that does not parse as an invariant-culture double is ignored rather
                    // than aborting the whole load.
                    try
                    {
                        item.Zoom = Double.Parse(zoomelement.Value, CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch (Exception)
                    {
                    }

                }

                XElement iriselement = element.Element(nmsp + "Iris");
                if (iriselement != null)
                {
                    try
                    {
                        item.Iris = Double.Parse(iriselement.Value, CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch (Exception)
                    {
                    }

                }

                XElement focuselement = element.Element(nmsp + "Focus");
                if (focuselement != null)
                {
                    try
                    {
                        item.Focus = Double.Parse(focuselement.Value, CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch (Exception)
                    {
                    }
                }

                XElement exposuretimeelement = element.Element(nmsp + "ExposureTime");
                if (exposuretimeelement != null)
                {
                    try
                    {
                        item.ExposureTime = Double.Parse(exposuretimeelement.Value, CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch (Exception)
                    {
                    }

                }
                return item;


            }
            return null;

        }

        /// <summary>
        /// Uses only the first child of parent with this name and returns null when there is none;
        /// a null parent throws on the Element call. The result is a plain LensFieldAnalyzer built
        /// from defaults and then overwritten field by field.
        /// </summary>
        public static LensFieldAnalyzer CreateFromXML(XElement parent, XName name, string imagefilepath)
        {
            XNamespace nmsp = name.Namespace;
            XElement root = parent.Element(name);
            if (root != null)
            {
                LensFieldAnalyzer analyzer = new LensFieldAnalyzer();

                XElement analyzeridelement = root.Element(nmsp + "AnalyzerID");
                if (analyzeridelement != null)
                {
                    analyzer.AnalyzerID = analyzeridelement.Value;
                }

                XElement cameraelement = root.Element(nmsp + "Camera");
                if (cameraelement != null)
                {
                    XElement cameraModelelement = cameraelement.Element(nmsp + "CameraModel");
                    if (cameraModelelement != null)
                    {
                        analyzer.CameraModel = cameraModelelement.Value;
                    }
                    else
                    {
                        // When CameraModel is absent, a CameraType element is accepted in its
                        // place, so files that use that name still fill CameraModel.
                        cameraModelelement = cameraelement.Element(nmsp + "CameraType");
                        if (cameraModelelement != null)
                        {
                            analyzer.CameraModel = cameraModelelement.Value;
                        }
                    }
                    XElement cameraIDelement = cameraelement.Element(nmsp + "CameraID");
                    if (cameraIDelement != null)
                    {
                        analyzer.CameraID = cameraIDelement.Value;

                    }

                    XElement cameraPixelPitchelement = cameraelement.Element(nmsp + "CameraPixelPitch");
                    if (cameraPixelPitchelement != null)
                    {
                        try
                        {
                            // A pitch that cannot be parsed is dropped, leaving CameraPixelPitch
                            // at its default.
                            analyzer.CameraPixelPitch = Double.Parse(cameraPixelPitchelement.Value, CultureInfo.InvariantCulture.NumberFormat);
                        }
                        catch
                        {
                        }
                    }
                    XElement cameraBitDepthelement = cameraelement.Element(nmsp + "CameraBitDepth");
                    if (cameraBitDepthelement != null)
                    {
                        try
                        {
                            analyzer.CameraBitDepth = Int32.Parse(cameraBitDepthelement.Value, CultureInfo.InvariantCulture.NumberFormat);
                        }
                        catch
                        {
                        }

                    }
                }
                XElement lenselement = root.Element(nmsp + "Lens");
                if (lenselement != null)
                {
                    XElement lensmodelelement = lenselement.Element(nmsp + "LensModel");
                    if (lensmodelelement != null)
                    {
                        analyzer.LensModel = lensmodelelement.Value;
                    }

                    XElement lensTypeelement = lenselement.Element(nmsp + "LensType");
                    if (lensTypeelement != null)
                    {
                        try
                        {
                            // This parse passes no culture, so it uses the current culture, unlike
                            // the other numeric reads.
                            analyzer.LensType = Int32.Parse(lensTypeelement.Value);
                        }
                        catch
                        {
                            // When LensType is not an integer, its text is kept as LensModel, but
                            // only if no LensModel element was read, so an explicit model wins.
                            if (string.IsNullOrEmpty(analyzer.LensModel))
                            {
                                analyzer.LensModel = lensTypeelement.Value;
                            }
                        }
                    }
                    XElement lensIDelement = lenselement.Element(nmsp + "LensID");
                    if (lensIDelement != null)
                    {
                        analyzer.LensID = lensIDelement.Value;
                    }
                }

                // Comment
                XElement commentelement = root.Element(nmsp + "Comment");
                if (commentelement != null)
                {
                    // FromSavedASCII turns the escaped pairs back into backslash, newline, return
                    // and tab.
                    analyzer.Comment = LensFieldXML.FromSavedASCII(commentelement.Value); 
                }
                // The counts start at 0, so a missing or unparsable count attribute produces a
                // zero-length dimension and therefore a table with no cells.
                int zoomCount = 0;
                int irisCount = 0;
                int focusCount = 0;
                XElement tableelement = root.Element(nmsp + "SourceImageTable");
                if (tableelement != null)
                {
                    try
                    {
                        if (tableelement.Attribute("ZoomCount") != null)
                        {
                            zoomCount = Int32.Parse(tableelement.Attribute("ZoomCount").Value);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (tableelement.Attribute("IrisCount") != null)
                        {
                            irisCount = Int32.Parse(tableelement.Attribute("IrisCount").Value);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (tableelement.Attribute("FocusCount") != null)
                        {
                            focusCount = Int32.Parse(tableelement.Attribute("FocusCount").Value);
                        }
                    }
                    catch
                    {
                    }
                    // Items is replaced by a new array whenever a table element exists, even with
                    // zero counts. A negative count read from the file makes the allocation throw
                    // OverflowException.
                    analyzer.Items = new LensFieldAnalyzerItem[zoomCount, irisCount, focusCount];
                    for (int zoomindex = 0; zoomindex < zoomCount; zoomindex++)
                    {
                        for (int irisindex = 0; irisindex < irisCount; irisindex++)
                        {
                            for (int focusindex = 0; focusindex < focusCount; focusindex++)
                            {
                                // A cell whose SourceImage is missing or lacks a Filename is
                                // stored as null, so callers must expect null entries.
                                analyzer.Items[zoomindex,irisindex,focusindex] = CreateItemFromXML(tableelement, nmsp + "SourceImage", zoomindex, irisindex, focusindex, imagefilepath);
                                
                            }
                        }
                    }

                }
                // When there is no SourceImageTable element, Items is left as a new analyzer sets
                // it.
                return analyzer;
            }
            return null;
        }
    }
}
