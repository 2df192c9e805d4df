// Small working replacement of the maker's Altevan.ImageObjects image library, written from its
// callers in src/: only the members that src/ calls.

namespace Altevan.ImageObjects
{
    /// <summary>
    /// A position in image space; pixel (x, y) sits at position (x, y).
    /// </summary>
    public class Coordinates
    {
        public float x;
        public float y;
    }

    public class Point : Coordinates
    {
        public Point(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
