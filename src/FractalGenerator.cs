/*
 * Renders a Julia set on the processor into an array of 32-bit pixels written in blue, green, red,
 * alpha byte order. The base class holds the iteration limit, the escape threshold and the colour
 * table, and its constructor works out how many iteration counts share one colour band. The
 * derived class maps each pixel to a point in the complex plane and counts iterations of z² + c
 * until escape, storing one short per pixel. It then blends two neighbouring colour-table entries
 * according to that count. The two passes run in that order and share the FractalSettings value
 * built for each call.
 */
using Microsoft.WindowsAPICodePack.DirectX;                     // For Direct3DDevice
using Microsoft.WindowsAPICodePack.DirectX.Direct3D;            // For FeatureLevel
using Microsoft.WindowsAPICodePack.DirectX.Direct3D11;          // For DeviceContext, PixelShader
using Microsoft.WindowsAPICodePack.DirectX.DXGI;                // For SwapChainDescription
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FractalZoom
{
    abstract class FractalGenerator
    {
        /// <summary>
        /// A pixel that never escapes gets exactly this count, which fits in the short used to
        /// store counts.
        /// </summary>
        protected const int MAX_ITERATION_COUNT = 512;
        /// <summary>
        /// Compared with the squared magnitude, so no square root is needed.
        /// </summary>
        protected const int BLOWOUT_VALUE_SQR = 10;

        protected struct ColorBgra32Bit
        {
            internal byte alpha;
            internal byte red;
            internal byte green;
            internal byte blue;

            internal ColorBgra32Bit(byte blue, byte green, byte red)
            {
                this.red = red;
                this.green = green;
                this.blue = blue;
                this.alpha = 255;
            }
        }

        /// <summary>
        /// Parameters for one render, passed by value to both passes.
        /// </summary>
        protected struct FractalSettings
        {
            internal float cR;
            internal float cI;
            internal double blowoutValueSqr;
            internal int maxIterationCount;
            internal int displayWidth;
            internal int displayHeight;
            internal float colorMapBandWidth;
            internal double fractalXStart;
            internal double fractalDX;
            internal double fractalYStart;
            internal double fractalDY;
    }

        /// <summary>
        /// Holds -1 until the constructor replaces it.
        /// </summary>
        protected float COLOR_MAP_BANDWIDTH = -1;
        protected ColorBgra32Bit[] colorMap = new ColorBgra32Bit[]
        {
        //                B,   G,   R

	        new ColorBgra32Bit(139,   0,   0),   new ColorBgra32Bit(211, 211, 211),   new ColorBgra32Bit(220,  20,  60),
	        new ColorBgra32Bit(255, 218, 185),   new ColorBgra32Bit(178,  34,  34),   new ColorBgra32Bit(255,  99,  71),
	        new ColorBgra32Bit(255, 215,   0),   new ColorBgra32Bit(245, 245, 220),   new ColorBgra32Bit(210, 105,  30),
	        new ColorBgra32Bit(255, 105, 180),   new ColorBgra32Bit(188, 143, 143),   new ColorBgra32Bit(210, 180, 140),
	        new ColorBgra32Bit(255, 160, 122),   new ColorBgra32Bit(255, 127,  80),   new ColorBgra32Bit(233, 150, 122),

	        new ColorBgra32Bit(144, 238, 144),   new ColorBgra32Bit( 46, 139,  87),   new ColorBgra32Bit(  0, 255, 255),
	        new ColorBgra32Bit(240, 255, 240),   new ColorBgra32Bit( 32, 178, 170),   new ColorBgra32Bit(  0, 255, 127),
	        new ColorBgra32Bit(127, 255, 212),   new ColorBgra32Bit( 95, 158, 160),   new ColorBgra32Bit(106,  90, 205),

	        new ColorBgra32Bit(192, 192, 192),   new ColorBgra32Bit(135, 206, 250),   new ColorBgra32Bit(186,  85, 211),
	        new ColorBgra32Bit(218, 112, 214),   new ColorBgra32Bit(255, 192, 203),   new ColorBgra32Bit(219, 112, 147),
	        new ColorBgra32Bit(238, 130, 238),   new ColorBgra32Bit(128,   0, 128),   new ColorBgra32Bit(255,   0, 255),

	        new ColorBgra32Bit(221, 160, 221),   new ColorBgra32Bit(138,  43, 226),   new ColorBgra32Bit(  0,   0,   0),
        };

        public FractalGenerator()
        {
            this.ComputeColorMapBandWidth();
        }

        public virtual void Dispose() { }

        private void ComputeColorMapBandWidth()
        {
            int maxColorIndex = this.colorMap.Length - 1;
            // With 36 colour entries the top index is 35, so the band is 513 / 35 ≈ 14.66 counts.
            // The highest count, 512, gives index 34, so colorindex + 1 is at most 35 and stays
            // inside the array.
            this.COLOR_MAP_BANDWIDTH = (MAX_ITERATION_COUNT + 1) / (float)maxColorIndex;
        }

    }

    class CPUFractalGenerator : FractalGenerator
    {
        internal unsafe byte[] RenderFractalToArray(int displayWidth, int displayHeight, float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter)
        {
            // Derives the visible height from the display's aspect ratio, so fractalDX equals
            // fractalDY. For example, 800×600 with width 4 gives height 3 and a step of 0.005,
            // with X starting at centre − 2 and Y at centre − 1.5.
            var height = fractalWidth * displayHeight / displayWidth;
            var settings = new FractalSettings()
            {
                cI = cI,
                cR = cR,
                blowoutValueSqr = BLOWOUT_VALUE_SQR,
                maxIterationCount = MAX_ITERATION_COUNT,
                colorMapBandWidth = this.COLOR_MAP_BANDWIDTH,
                displayHeight = displayHeight,
                displayWidth = displayWidth,
                fractalDX = fractalWidth / displayWidth,
                fractalDY = height / displayHeight,
                fractalYStart = fractalYCenter - height / 2,
                fractalXStart = fractalXCenter - fractalWidth / 2
            };

            // Four bytes per pixel with tightly packed rows, which matches the rowPitch of
            // displayWidth * 4 passed below.
            byte[] pixels = new byte[displayWidth * displayHeight * 4];

            short[] iterationCounts = this.ComputeIterationCountsOnCPU(settings);

            // Pins the array so the garbage collector cannot move it while the pointer writes run.
            fixed (byte* pixelsPtr = pixels)
            {
                this.ComputeColorsOnCPU(settings, iterationCounts, pixelsPtr, (uint)(displayWidth * 4));
            }

            return pixels;
        }

        private unsafe void ComputeColorsOnCPU(FractalSettings settings, short[] iterationCounts, byte* outputBuffer, uint rowPitch)
        {
            var colorMapBandWidth = settings.colorMapBandWidth;
            int idx = 0;
            byte* rowPtr = outputBuffer;
            for (int i = 0; i < settings.displayHeight; ++i)
            {
                for (int j = 0; j < settings.displayWidth; ++j)
                {
                    // For example, a count of 100 with a band of 14.66 gives index 6 and a float
                    // remainder of about 12.06, which is truncated to 12. That makes the weight 12
                    // / 14.66 ≈ 0.82, so the pixel is about 18% entry 6 and 82% entry 7.
                    int colorindex = (int)(iterationCounts[idx] / colorMapBandWidth);
                    int colorMapRemainder = (int)(iterationCounts[idx] % colorMapBandWidth);
                    float colorMapPercentage = colorMapRemainder / colorMapBandWidth;
                    float complementToOnePercentage = 1.0f - colorMapPercentage;

                    byte blue1 = this.colorMap[colorindex].blue;
                    byte blue2 = this.colorMap[colorindex + 1].blue;
                    // The weights sum to one, so the blend stays within byte range.
                    byte blue = (byte)(blue1 * complementToOnePercentage + blue2 * colorMapPercentage);

                    byte green1 = this.colorMap[colorindex].green;
                    byte green2 = this.colorMap[colorindex + 1].green;
                    byte green = (byte)(green1 * complementToOnePercentage + green2 * colorMapPercentage);

                    byte red1 = this.colorMap[colorindex].red;
                    byte red2 = this.colorMap[colorindex + 1].red;
                    byte red = (byte)(red1 * complementToOnePercentage + red2 * colorMapPercentage);

                    *(rowPtr + j * 4 + 0) = blue;
                    *(rowPtr + j * 4 + 1) = green;
                    *(rowPtr + j * 4 + 2) = red;
                    *(rowPtr + j * 4 + 3) = 255;
                    ++idx;
                }
                // Rows advance by rowPitch, so the output stride may exceed width * 4; in this
                // caller the two are equal.
                rowPtr += rowPitch;
            }
        }

        private short[] ComputeIterationCountsOnCPU(FractalSettings settings)
        {
            // Row-major: the count for pixel (row i, column j) is stored at i * displayWidth + j.
            short[] iterationCounts = new short[settings.displayWidth * settings.displayHeight];

            for (int i = 0; i < settings.displayHeight; ++i)
            {
                for (int j = 0; j < settings.displayWidth; ++j)
                {
                    short iterationCount = 0;
                    double cR = settings.cR;
                    double cI = settings.cI;
                    // The starting z is the pixel's point while c stays fixed for the whole image,
                    // which makes the result a Julia set.
                    double zX = settings.fractalXStart + settings.fractalDX * j;
                    double zY = settings.fractalYStart + settings.fractalDY * i;


                    // The count rises only after a step that did not escape, so a point that
                    // escapes on its first step gets 0.
                    while (iterationCount < settings.maxIterationCount)
                    {

                        // These two lines give the real and imaginary parts of z², computed before
                        // zX is overwritten.
                        double zSquaredReal = zX * zX - zY * zY;
                        double zSquaredImaginary = 2 * zX * zY;
                        zX = zSquaredReal + cR;
                        zY = zSquaredImaginary + cI;

                        if (zX * zX + zY * zY > settings.blowoutValueSqr)
                        {
                            break;
                        }

                        ++iterationCount;

                    }
                    iterationCounts[i * settings.displayWidth + j] = iterationCount;
                }
            }
            return iterationCounts;
        }
    }
}
