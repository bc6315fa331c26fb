/*
 * Stand-in for the Windows API Code Pack's DirectX wrapper, which no registry serves. It holds only
 * the types and members that FractalZoom calls. A Direct3D 11 device is not rebuilt: these machines
 * have none, so D3DDevice.CreateDevice throws NotSupportedException, which GPU.Initialize catches,
 * and the program draws on the processor. Everything that only a created device reaches throws the
 * same exception and holds no logic.
 */
using System;
using System.IO;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D;
using Microsoft.WindowsAPICodePack.DirectX.DXGI;

namespace Microsoft.WindowsAPICodePack.DirectX
{
    /// <summary>
    /// Base of the objects that a device creates.
    /// </summary>
    public abstract class DirectObject : IDisposable
    {
        /// <summary>
        /// Dispose does nothing in this stub, unlike the Code Pack's DirectObject, which releases
        /// the native Direct3D interface it wraps.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Microsoft.WindowsAPICodePack.DirectX.Direct3D
{
    /// <summary>
    /// Only level 11_0 exists in this stub. Direct3D 11 also defines the lower levels 9_1 through
    /// 10_1.
    /// </summary>
    public enum FeatureLevel { Level_11_0 }

    /// <summary>
    /// Only Hardware exists in this stub. Direct3D also has driver types such as Reference,
    /// Software and Warp.
    /// </summary>
    public enum DriverType { Hardware }
}

namespace Microsoft.WindowsAPICodePack.DirectX.DXGI
{
    public enum Format { R8_UNORM, B8G8R8A8_TYPELESS, R32_UINT }

    public struct SampleDescription
    {
        public uint Count;
        public uint Quality;
    }
}

namespace Microsoft.WindowsAPICodePack.DirectX.Direct3D11
{
    [Flags]
    public enum CreateDeviceFlag { SingleThreaded = 1, BgraSupport = 2 }

    [Flags]
    public enum BindFlag { ConstantBuffer = 1, ShaderResource = 2, UnorderedAccess = 4 }

    public enum Usage { Default }

    public enum ShaderResourceViewDimension { BufferEx }

    public enum UnorderedAccessViewDimension { Texture2D }

    public struct FeatureDataD3D10XHardwareOptions { }

    public struct BufferDescription
    {
        public BindFlag BindFlags;
        public uint ByteWidth;
        public uint CpuAccessFlags;
        public Usage Usage;
        public uint StructureByteStride;
    }

    public struct SubresourceData
    {
        public IntPtr SysMem;
    }

    public struct BufferExShaderResourceView
    {
        public uint FirstElement;
        public uint NumElements;
    }

    public struct ShaderResourceViewDescription
    {
        public ShaderResourceViewDimension ViewDimension;
        public Format Format;
        public BufferExShaderResourceView BufferEx;
    }

    public struct Texture2DDescription
    {
        public uint Width;
        public uint Height;
        public uint ArraySize;
        public uint MipLevels;
        public Format Format;
        public Usage Usage;
        public BindFlag BindFlags;
        public uint CpuAccessFlags;
        public SampleDescription SampleDescription;
    }

    public struct Texture2DUnorderedAccessView
    {
        public uint MipSlice;
    }

    public struct UnorderedAccessViewDescription
    {
        public UnorderedAccessViewDimension ViewDimension;
        public Format Format;
        public Texture2DUnorderedAccessView Texture2D;
    }

    public class ComputeShader : DirectObject { }

    public class D3DBuffer : DirectObject { }

    public class ShaderResourceView : DirectObject { }

    public class UnorderedAccessView : DirectObject { }

    public class Texture2D : DirectObject
    {
        public static Texture2D FromDXGINativeSurface(IntPtr surface) => throw new NotSupportedException();
    }

    public class D3DDevice
    {
        private D3DDevice() { }

        /// <summary>
        /// There is no Direct3D 11 device on these machines.
        /// </summary>
        public static D3DDevice CreateDevice(object adapter, DriverType driverType, string softwareRasterizer,
                                             CreateDeviceFlag flags, FeatureLevel[] featureLevels)
            => throw new NotSupportedException("No Direct3D 11 device: the DirectX stand-in has none.");

        public DeviceContext GetImmediateContext() => throw new NotSupportedException();
        public bool CheckFeatureDataD3D10XHardwareOptions(out FeatureDataD3D10XHardwareOptions options) => throw new NotSupportedException();
        public ComputeShader CreateComputeShader(Stream shaderCode) => throw new NotSupportedException();
        public D3DBuffer CreateBuffer(BufferDescription description) => throw new NotSupportedException();
        public D3DBuffer CreateBuffer(BufferDescription description, SubresourceData initialData) => throw new NotSupportedException();
        public ShaderResourceView CreateShaderResourceView(D3DBuffer resource, ShaderResourceViewDescription description) => throw new NotSupportedException();
        public Texture2D CreateTexture2D(Texture2DDescription description) => throw new NotSupportedException();
        public UnorderedAccessView CreateUnorderedAccessView(Texture2D resource, UnorderedAccessViewDescription description) => throw new NotSupportedException();
    }

    public class ComputeShaderPipelineStage
    {
        private ComputeShaderPipelineStage() { }

        public void SetShader(ComputeShader shader) => throw new NotSupportedException();
        public void SetShaderResources(uint startSlot, ShaderResourceView[] views) => throw new NotSupportedException();
        public void SetConstantBuffers(uint startSlot, D3DBuffer[] buffers) => throw new NotSupportedException();
        public void SetUnorderedAccessViews(uint startSlot, UnorderedAccessView[] views, uint[] initialCounts) => throw new NotSupportedException();
    }

    public class DeviceContext
    {
        private DeviceContext() { }

        public ComputeShaderPipelineStage CS => throw new NotSupportedException();
        public void Dispatch(uint x, uint y, uint z) => throw new NotSupportedException();
        public void CopySubresourceRegion(Texture2D destination, uint destinationSubresource, uint x, uint y, uint z,
                                          Texture2D source, uint sourceSubresource) => throw new NotSupportedException();
        public void UpdateSubresource(D3DBuffer destination, uint destinationSubresource, IntPtr sourceData,
                                      uint sourceRowPitch, uint sourceDepthPitch) => throw new NotSupportedException();
    }
}
