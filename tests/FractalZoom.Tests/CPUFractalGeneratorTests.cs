using FractalZoom;
using Xunit;

namespace FractalZoom.Tests
{
    public class CPUFractalGeneratorTests
    {
        /// <summary>
        /// With c = 0, z never escapes from 0 and escapes at once from 10i. On a 1x2 display of
        /// width 10 centred on (5, 10), row 0 is the y start 0 and row 1 lies at 10i.
        /// The band is 513 / 35. A point that escapes on its first step counts 0: entry 0 whole,
        /// B 139, G 0, R 0. A point that never escapes counts 512: index 34, remainder 13, weight
        /// 13 / (513 / 35) = 0.8869, so 0.1131 of entry 34 (138, 43, 226) and the rest of entry 35
        /// (0, 0, 0), truncated: B 15, G 4, R 25.
        /// </summary>
        [Fact]
        public void RenderFractalToArray_ColoursEachRowFromItsIterationCount()
        {
            var generator = new CPUFractalGenerator();

            byte[] pixels = generator.RenderFractalToArray(1, 2, 0.0f, 0.0f, 10.0, 5.0, 10.0);

            Assert.Equal(new byte[] { 15, 4, 25, 255, 139, 0, 0, 255 }, pixels);
        }
    }
}
