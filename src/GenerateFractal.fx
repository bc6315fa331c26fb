// Draws the same Julia set as CPUFractalGenerator, one thread a pixel, for GPUFractalGenerator:
// the settings in b0 as FractalSettings marshals them, the colour table in t0 as one byte an
// element (each entry alpha, red, green, blue), and the picture in u0 as one packed BGRA value a
// pixel. Compiled for cs_5_0 with entry point main.

cbuffer FractalSettings : register(b0)
{
    float cR;
    float cI;
    double blowoutValueSqr;
    int maxIterationCount;
    int displayWidth;
    int displayHeight;
    float colorMapBandWidth;
    double fractalXStart;
    double fractalDX;
    double fractalYStart;
    double fractalDY;
};

Buffer<float> colorMap : register(t0);
RWTexture2D<uint> output : register(u0);

// One byte of a colour-table entry: field 0 is alpha, 1 red, 2 green, 3 blue.
float ColorByte(int entry, int field)
{
    return round(colorMap[entry * 4 + field] * 255.0f);
}

// Blends a channel of entries index and index + 1, truncated to a byte as the processor does.
uint BlendChannel(int index, int field, float weight)
{
    return (uint)(ColorByte(index, field) * (1.0f - weight) + ColorByte(index + 1, field) * weight);
}

// The dispatch counts 32x32 groups, rounded up, so threads past the picture's edge write nothing.
[numthreads(32, 32, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)displayWidth || id.y >= (uint)displayHeight)
        return;

    // z starts at the pixel's point; pixel indices go through float, which holds them exactly,
    // so that only the basic double instructions of cs_5_0 are needed.
    double zX = fractalXStart + fractalDX * (double)(float)id.x;
    double zY = fractalYStart + fractalDY * (double)(float)id.y;
    double cReal = cR;
    double cImaginary = cI;

    // The count rises only after a step that did not escape.
    int iterationCount = 0;
    while (iterationCount < maxIterationCount)
    {
        double zSquaredReal = zX * zX - zY * zY;
        double zSquaredImaginary = 2 * zX * zY;
        zX = zSquaredReal + cReal;
        zY = zSquaredImaginary + cImaginary;

        if (zX * zX + zY * zY > blowoutValueSqr)
            break;

        ++iterationCount;
    }

    int colorIndex = (int)(iterationCount / colorMapBandWidth);
    int colorMapRemainder = (int)fmod((float)iterationCount, colorMapBandWidth);
    float colorMapPercentage = colorMapRemainder / colorMapBandWidth;

    output[id.xy] = BlendChannel(colorIndex, 3, colorMapPercentage)
                  | (BlendChannel(colorIndex, 2, colorMapPercentage) << 8)
                  | (BlendChannel(colorIndex, 1, colorMapPercentage) << 16)
                  | 0xFF000000;
}
