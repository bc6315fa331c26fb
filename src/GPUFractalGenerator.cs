/*
 * Renders a fractal on the GPU with a compute shader into a texture sized to the display. The
 * constructor loads the shader from GenerateFractal.fx and creates the constant buffer and a GPU
 * copy of the color map, and these live until Dispose. RenderFractal creates or recreates the
 * output texture and its unordered access view whenever the display size changes. It then writes
 * the view parameters into the constant buffer, dispatches the shader and returns the texture,
 * which stays owned by this object.
 */
using System;

using Microsoft.WindowsAPICodePack.DirectX.DXGI;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D11;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;

namespace FractalZoom
{
    class GPUFractalGenerator : FractalGenerator
    {
        private GPU gpu;

        private ComputeShader generateFractalShader;
        private D3DBuffer constantBuffer;

        private D3DBuffer computeColorMapBuffer;
        private ShaderResourceView computeColorMapView;

        private Texture2D fractalTexture;
        private UnorderedAccessView fractalOutputView;

        /// <summary>
        /// -1 matches no real size, so the first RenderFractal call always creates the output
        /// buffers.
        /// </summary>
        private double lastDisplayWidth = -1;
        private double lastDisplayHeight = -1;

        internal GPUFractalGenerator(GPU gpu)
        {
            this.gpu = gpu;

            using (Stream shader = File.OpenRead("GenerateFractal.fx"))
            {
                generateFractalShader = gpu.Device.CreateComputeShader(shader);
            }
            CreateConstantBuffers();
        }

        public override void Dispose()
        {
            // Each resource is disposed and set to null, so a second Dispose call does nothing.
            ReleaseRenderingBuffers();
            if (generateFractalShader != null)
            {
                generateFractalShader.Dispose();
                generateFractalShader = null;
            }
            if (constantBuffer != null)
            {
                constantBuffer.Dispose();
                constantBuffer = null;
            }
            if (computeColorMapBuffer != null)
            {
                computeColorMapBuffer.Dispose();
                computeColorMapBuffer = null;
            }
            if (computeColorMapView != null)
            {
                computeColorMapView.Dispose();
                computeColorMapView = null;
            }
        }

        private unsafe void CreateConstantBuffers()
        {
            BufferDescription constantBufferDesc = new BufferDescription()
            {
                BindFlags = BindFlag.ConstantBuffer,
                ByteWidth = (uint)Marshal.SizeOf(typeof(FractalSettings)),
                CpuAccessFlags = 0,
                Usage = Usage.Default
            };
            constantBuffer = gpu.Device.CreateBuffer(constantBufferDesc);

            // Pinned so the garbage collector cannot move the array while the device copies its
            // initial contents. The finally frees the handle even if CreateBuffer throws.
            GCHandle pinnedColorMap = GCHandle.Alloc(colorMap, GCHandleType.Pinned);
            try
            {
                BufferDescription desc = new BufferDescription()
                {
                    BindFlags = BindFlag.ShaderResource | BindFlag.UnorderedAccess,
                    ByteWidth = (uint)(colorMap.Length * sizeof(ColorBgra32Bit)),
                    StructureByteStride = (uint)sizeof(ColorBgra32Bit)
                };
                SubresourceData data = new SubresourceData()
                {
                    SysMem = pinnedColorMap.AddrOfPinnedObject()
                };
                computeColorMapBuffer = gpu.Device.CreateBuffer(desc, data);
            }
            finally
            {
                pinnedColorMap.Free();
            }
            {
                ShaderResourceViewDescription desc = new ShaderResourceViewDescription()
                {
                    ViewDimension = ShaderResourceViewDimension.BufferEx
                };
                desc.BufferEx.FirstElement = 0;
                desc.Format = Format.R8_UNORM;
                // With R8_UNORM each view element is one byte, so NumElements equals the buffer's
                // ByteWidth rather than the number of colors.
                desc.BufferEx.NumElements = (uint)(colorMap.Length * sizeof(ColorBgra32Bit));
                computeColorMapView = gpu.Device.CreateShaderResourceView(computeColorMapBuffer, desc);
            }
        }

        private void CreateRenderingBuffers(int width, int height)
        {
            Texture2DDescription desc = new Texture2DDescription()
            {
                Width = (uint)width,
                Height = (uint)height,
                ArraySize = 1,
                MipLevels = 1,
                Format = Format.B8G8R8A8_TYPELESS,
                Usage = Usage.Default,
                BindFlags = BindFlag.UnorderedAccess | BindFlag.ShaderResource,
                CpuAccessFlags = 0
            };
            desc.SampleDescription.Count = 1;
            desc.SampleDescription.Quality = 0;

            fractalTexture = gpu.Device.CreateTexture2D(desc);

            UnorderedAccessViewDescription viewDesc = new UnorderedAccessViewDescription()
            {
                ViewDimension = UnorderedAccessViewDimension.Texture2D,
                Format = Format.R32_UINT
            };
            viewDesc.Texture2D.MipSlice = 0;
            fractalOutputView = gpu.Device.CreateUnorderedAccessView(fractalTexture, viewDesc);
        }

        private void ReleaseRenderingBuffers()
        {
            if (fractalTexture != null)
            {
                fractalTexture.Dispose();
                fractalTexture = null;
            }
            if (fractalOutputView != null)
            {
                fractalOutputView.Dispose();
                fractalOutputView = null;
            }
        }

        internal Texture2D RenderFractal(int displayWidth, int displayHeight, 
                                         float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter)
        {
            // Buffers are rebuilt only on a size change, and rebuilding disposes the texture
            // returned by earlier calls, so callers must not keep it across a resize.
            if (displayWidth != lastDisplayWidth ||
                displayHeight != lastDisplayHeight)
            {
                ReleaseRenderingBuffers();
                CreateRenderingBuffers(displayWidth, displayHeight);
                lastDisplayWidth = displayWidth;
                lastDisplayHeight = displayHeight;
            }

            // Keeps the aspect ratio so pixels are square: width 3.0 on a 300 × 200 display gives
            // height 2.0 and a step of 0.01 on both axes.
            double fractalHeight = fractalWidth * displayHeight / displayWidth;

            //Update the constant buffer
            var settings = new FractalSettings()
            {
                cR = cR,
                cI = cI,
                blowoutValueSqr = BLOWOUT_VALUE_SQR,
                maxIterationCount = MAX_ITERATION_COUNT,
                colorMapBandWidth = COLOR_MAP_BANDWIDTH,
                displayWidth = displayWidth,
                displayHeight = displayHeight,
                fractalDX = fractalWidth / displayWidth,
                fractalXStart = fractalXCenter - fractalWidth / 2,
                fractalDY = fractalHeight / displayHeight,
                fractalYStart = fractalYCenter - fractalHeight / 2
            };
            // Each start value sits half the span below the center on its axis, and each step is
            // the fractal distance covered by one pixel.
            this.UpdateConstantBuffer(settings);

            // Ceiling division gives one group per started block of 32 pixels, so a partial block
            // at the edge is still covered. E.g. 100 pixels gives 3 + 1 = 4 groups.
            uint dispatchWidth = ((uint)settings.displayWidth / 32 + (settings.displayWidth % 32 > 0 ? 1u : 0u));
            uint dispatchHeight = ((uint)settings.displayHeight / 32 + (settings.displayHeight % 32 > 0 ? 1u : 0u));
            this.gpu.RunComputeShader(this.generateFractalShader,
                new ShaderResourceView[] { computeColorMapView },
                new UnorderedAccessView[] { fractalOutputView },
                new D3DBuffer[] { constantBuffer },
                dispatchWidth, dispatchHeight, 1);
            return fractalTexture;
        }

        private unsafe void UpdateConstantBuffer(FractalSettings settings)
        {
            // Takes the address of this by-value copy of the settings. UpdateSubresource copies
            // the whole struct into the constant buffer, whose size came from Marshal.SizeOf of
            // the same type.
            FractalSettings* pSettings = &settings;
            gpu.Context.UpdateSubresource(constantBuffer, 0, (IntPtr)pSettings, 0, 0);
        }
    }
}
