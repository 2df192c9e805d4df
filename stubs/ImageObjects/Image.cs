// Small working replacement of the maker's Altevan.ImageObjects image library, written from its
// callers in src/: only the members that src/ calls.

using System;

namespace Altevan.ImageObjects
{
    public enum PixelTypes
    {
        PixelType_Float32
    }

    /// <summary>
    /// One plane of float pixels, indexed [y, x], with an optional elliptical region of interest.
    /// src/ always asks for one plane, so sizez, sizet and sizec are not kept.
    /// </summary>
    public class Image
    {
        private float[,] m_Pixels;

        private bool m_HasROI;
        private double m_ROICentreX;
        private double m_ROICentreY;
        private double m_ROIRadiusX;
        private double m_ROIRadiusY;

        public Image(int sizex, int sizey, int sizez, int sizet, int sizec, PixelTypes pixeltype)
        {
            m_Pixels = new float[sizey, sizex];
        }

        public bool IsCreated
        {
            get { return m_Pixels != null; }
        }

        public int SizeX
        {
            get { return m_Pixels.GetLength(1); }
        }

        public int SizeY
        {
            get { return m_Pixels.GetLength(0); }
        }

        public void SetPixels(float[,] pixels)
        {
            if (pixels.GetLength(0) != SizeY || pixels.GetLength(1) != SizeX)
            {
                throw new ArgumentException("pixels must be indexed [y, x] over the image size");
            }

            Array.Copy(pixels, m_Pixels, pixels.Length);
        }

        /// <summary>
        /// The region becomes the ellipse inside the sizex by sizey box whose top-left corner is
        /// topleft. A box of zero width or height holds no pixel.
        /// </summary>
        public void SetROIEllipsoid(Point topleft, int sizex, int sizey, int sizez, int sizet, int sizec)
        {
            m_HasROI = true;
            m_ROIRadiusX = sizex / 2.0;
            m_ROIRadiusY = sizey / 2.0;
            m_ROICentreX = topleft.x + m_ROIRadiusX;
            m_ROICentreY = topleft.y + m_ROIRadiusY;
        }

        public void SetROINone()
        {
            m_HasROI = false;
        }

        internal bool IsWithinROI(int x, int y)
        {
            if (!m_HasROI)
            {
                return true;
            }

            if (m_ROIRadiusX <= 0 || m_ROIRadiusY <= 0)
            {
                return false;
            }

            double dx = (x - m_ROICentreX) / m_ROIRadiusX;
            double dy = (y - m_ROICentreY) / m_ROIRadiusY;

            return dx * dx + dy * dy <= 1.0;
        }

        internal float GetPixel(int x, int y)
        {
            return m_Pixels[y, x];
        }

        public void PixelRangeWithinROI(out double min, out double max)
        {
            double mean;
            double sd;

            PixelStatisticsWithinROI(out min, out max, out mean, out sd);
        }

        /// <summary>
        /// Statistics of the pixels inside the region; sd is the population standard deviation.
        /// All four are 0 when the region holds no pixel.
        /// </summary>
        public void PixelStatisticsWithinROI(out double min, out double max, out double mean, out double sd)
        {
            int count = 0;
            double sum = 0;
            double sumsquares = 0;

            min = 0;
            max = 0;

            for (int y = 0; y < SizeY; y++)
            {
                for (int x = 0; x < SizeX; x++)
                {
                    if (IsWithinROI(x, y))
                    {
                        double value = m_Pixels[y, x];

                        if (count == 0 || value < min) min = value;
                        if (count == 0 || value > max) max = value;

                        sum += value;
                        sumsquares += value * value;
                        count++;
                    }
                }
            }

            mean = (count > 0) ? sum / count : 0;
            sd = (count > 0) ? Math.Sqrt(Math.Max(0, sumsquares / count - mean * mean)) : 0;
        }
    }
}
