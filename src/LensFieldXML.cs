using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using System.Windows; //typeof(Rect)

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq; // in System.Xml.Linq.dll
using System.Xml.XPath; // in System.Xml.dll

namespace Altevan.LensField
{
    /// <summary>
    /// Static object methods for saving and loading lens field analyzer data in XML format.
    /// http://msdn.microsoft.com/en-gb/library/we3e4c75(v=vs.95).aspx#xtxml (Language-Integrated Query (LINQ) (C#)) 
    /// </summary>
    /// <remarks>classes XObject,XElement, and XAttribute in XNode, XElement </remarks>
    public class LensFieldXML
    {
        /// <summary>
        /// Returns the first child with this name whose three index attributes all match, or null
        /// if none match. The attributes are cast straight to int, so every such child needs all
        /// three of them.
        /// </summary>
        public static XElement FindIndexedElement(XElement parent, XName name, int zoomindex, int irisindex, int focusindex)
        {
            IEnumerable<XElement> elements = parent.Elements(name);
            foreach (XElement e in elements)
            {
                if ((int)e.Attribute("ZoomIndex") == zoomindex
                    &&
                    (int)e.Attribute("IrisIndex") == irisindex
                    &&
                    (int)e.Attribute("FocusIndex") == focusindex)
                {
                    return e;

                }
            }
            return null;

        }

        /// <summary>
        /// Convert all control characters including cart returns and line feeds to 
        /// printable backslash versions.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToSavedASCII(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Backslashes are doubled first. Otherwise the backslashes added for \n, \r and \t
                // would be doubled as well. For example, a tab becomes the two characters \t, and
                // a real backslash followed by t becomes \\t.
                return text.Replace(@"\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
            }
            else
            { 
                // Empty input also gives null, not an empty string.
                return null;
            }

        }

        /// <summary>
        /// Convert the printable backslash versions back to control characters
        /// including cart returns and line feeds.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string FromSavedASCII(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // A single regex pass reads each escape pair once, from left to right. This way
                // \\n comes back as a backslash followed by n rather than as a line feed. A
                // backslash followed by any other character is left unchanged.
                return Regex.Replace(text, @"\\[\\nrt]", m => m.Value == @"\t" ? "\t" : m.Value == @"\r" ? "\r" : m.Value == @"\n" ? "\n" : @"\");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Pads to at least two digits. For example, 7 becomes "07".
        /// </summary>
        private const string DigitFormat2 = "#00";
        /// <summary>
        /// Make item ID numbers for image processing results, faces, animations etc. 
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        /// <remarks>Has 12 characters and is readable as 
        /// YYMMDDHHMMSS</remarks>
        public static string GenerateItemIDFromTime12(DateTime time)
        {

            // Each part takes two digits, so the result is 12 characters for years 2000 to 2099.
            // Outside that range the year part changes length or goes negative. For example,
            // 9:05:03 gives "090503" as the last six characters. IDs made within the same second
            // are identical.
            return (time.Year - 2000).ToString(DigitFormat2)
                 + time.Month.ToString(DigitFormat2)
                 + time.Day.ToString(DigitFormat2)
                 + time.Hour.ToString(DigitFormat2)
                 + time.Minute.ToString(DigitFormat2)
                 + time.Second.ToString(DigitFormat2);
        }

    }
}
