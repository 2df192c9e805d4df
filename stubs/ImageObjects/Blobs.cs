// Small working replacement of the maker's Altevan.ImageObjects image library, written from its
// callers in src/: only the members that src/ calls.

using System.Collections;
using System.Collections.Generic;

namespace Altevan.ImageObjects
{
    public class Blob
    {
        /// <summary>
        /// The mean position of the blob's pixels.
        /// </summary>
        public Point CentreOfArea { get; private set; }

        internal Blob(Point centreofarea)
        {
            CentreOfArea = centreofarea;
        }
    }

    /// <summary>
    /// The 8-connected regions of pixels inside an image's region of interest whose value lies
    /// from low to high.
    /// </summary>
    public class Blobs : IEnumerable<Blob>
    {
        private List<Blob> m_Blobs = new List<Blob>();

        public void Analyse(Image image, double low, double high)
        {
            m_Blobs.Clear();

            bool[,] visited = new bool[image.SizeY, image.SizeX];

            for (int y = 0; y < image.SizeY; y++)
            {
                for (int x = 0; x < image.SizeX; x++)
                {
                    if (visited[y, x] || !IsInBand(image, x, y, low, high))
                    {
                        continue;
                    }

                    // flood fill from this pixel, summing the positions of the blob's pixels.

                    double sumx = 0;
                    double sumy = 0;
                    int count = 0;

                    Stack<int[]> pending = new Stack<int[]>();
                    pending.Push(new int[] { x, y });
                    visited[y, x] = true;

                    while (pending.Count > 0)
                    {
                        int[] pixel = pending.Pop();

                        sumx += pixel[0];
                        sumy += pixel[1];
                        count++;

                        for (int ny = pixel[1] - 1; ny <= pixel[1] + 1; ny++)
                        {
                            for (int nx = pixel[0] - 1; nx <= pixel[0] + 1; nx++)
                            {
                                if (nx >= 0 && ny >= 0 && nx < image.SizeX && ny < image.SizeY &&
                                    !visited[ny, nx] && IsInBand(image, nx, ny, low, high))
                                {
                                    visited[ny, nx] = true;
                                    pending.Push(new int[] { nx, ny });
                                }
                            }
                        }
                    }

                    m_Blobs.Add(new Blob(new Point((float)(sumx / count), (float)(sumy / count))));
                }
            }
        }

        private static bool IsInBand(Image image, int x, int y, double low, double high)
        {
            double value = image.GetPixel(x, y);

            return image.IsWithinROI(x, y) && value >= low && value <= high;
        }

        public IEnumerator<Blob> GetEnumerator()
        {
            return m_Blobs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
