/*
 * Wraps a Direct3D 11 hardware device and its immediate context for running compute shaders.
 * Initialize must be called first. It creates the device, takes the immediate context, and records
 * whether the hardware options query succeeded. If creation throws NotSupportedException, the
 * fields stay null and false. RunComputeShader then binds a shader and its resources on the
 * compute stage and dispatches thread groups through that context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.DirectX;                     // For Direct3DDevice
using Microsoft.WindowsAPICodePack.DirectX.Direct3D;            // For FeatureLevel
using Microsoft.WindowsAPICodePack.DirectX.Direct3D11;          // For DeviceContext, PixelShader
using Microsoft.WindowsAPICodePack.DirectX.DXGI;                // For SwapChainDescription
using System.Windows.Interop;

namespace FractalZoom
{
    class GPU
    {
        private D3DDevice device;
        private DeviceContext context;
        private bool fSupportsDirectCompute;

        internal void Initialize()
        {
            try
            {
                // Only feature level 11_0 is listed, so a card without it gets no device and no
                // fallback.
                var driverTypes = new FeatureLevel[] { FeatureLevel.Level_11_0 }; //priority array
                device = D3DDevice.CreateDevice(
                    null,                                  // Adapter
                    DriverType.Hardware,                   // DriverType
                    null,                                  // Software
                    CreateDeviceFlag.SingleThreaded |      // Flags
                    CreateDeviceFlag.BgraSupport,          
                    driverTypes);

                context = device.GetImmediateContext();

                FeatureDataD3D10XHardwareOptions opt;
                if (device.CheckFeatureDataD3D10XHardwareOptions(out opt))
                {
                    fSupportsDirectCompute = true;
                }

            }
            catch (NotSupportedException)
            {
            }
        }

        internal void RunComputeShader(ComputeShader shader, ShaderResourceView[] views, UnorderedAccessView[] unordered, D3DBuffer[] constantBuffers, uint x, uint y, uint z) //executes a shader
        {
            var computeStage = context.CS;
            computeStage.SetShader(shader);
            computeStage.SetShaderResources(0, views);
            computeStage.SetConstantBuffers(0, constantBuffers);
            // Unordered access views bind from slot 0, with an initial counter value of 0 given
            // for the first view only.
            computeStage.SetUnorderedAccessViews(0, unordered, new uint[] { 0 });

            // Launches x * y * z thread groups with the bindings set above, which is why those
            // calls must come first.
            context.Dispatch(x, y, z);
        }

        internal D3DDevice Device
        {
            get { return device; }
        }

        internal DeviceContext Context
        {
            get { return context; }
        }

        internal bool SupportsDirectCompute()
        {
            return fSupportsDirectCompute;
        }

    }
}
