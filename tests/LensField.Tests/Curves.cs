using Xunit;

namespace Altevan.LensField.Tests
{
    internal static class Curves
    {
        // curves are compared to six places, as the correction image keeps float pixels.
        public static void AssertEqual(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], actual[i], 6);
            }
        }
    }
}
