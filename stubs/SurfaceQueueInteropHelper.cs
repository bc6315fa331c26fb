/*
 * Stand-in for the WPF and Direct3D surface helper, which no registry serves. It is plain: it keeps
 * what it is handed and draws nothing, since only a Direct3D 11 device, which the DirectX stand-in
 * never creates, would let GPUFractalImage build one.
 */
using System;
using System.Windows.Interop;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D11;

namespace Microsoft.Windows.Media
{
    public class SurfaceQueueInteropHelper
    {
        public SurfaceQueueInteropHelper(D3DDevice device) { }

        public D3DImage D3DImage { get; set; }

        /// <summary>
        /// Called with the shared surface to draw into.
        /// </summary>
        public Action<IntPtr> RenderD2D { get; set; }

        public IntPtr HWND { get; set; }

        public void SetPixelSize(uint width, uint height) { }

        public void RequestRenderD2D() { }
    }
}
