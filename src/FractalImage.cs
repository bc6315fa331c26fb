/*
 * Holds the view of a fractal (the complex constant CR/CI, the width of the visible region in
 * fractal units and its centre) as a WPF Image, and turns that view into pixels through one of two
 * subclasses. Zoom and animation methods only change the view numbers, and nothing redraws until
 * RenderFractal is called, except CPU resizing, which redraws itself. The GPU subclass asks a
 * surface-queue helper for a frame, and the helper calls back GenerateFractal with a DXGI surface
 * that receives the generator's texture and is shown through a D3DImage. The CPU subclass writes
 * the generator's byte array into a WriteableBitmap.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Windows.Media;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D11;
using Microsoft.WindowsAPICodePack.DirectX;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FractalZoom
{
    abstract class FractalImage : Image
    {
        public int DisplayWidth { get; private set; }
        public int DisplayHeight { get; private set; } 

        public float FractalCR { get; private set; }
        public float FractalCI { get; private set; }

        public double FractalWidth { get; private set; }
        /// <summary>
        /// Height follows the display's aspect ratio, and the multiply runs in double before the
        /// divide, so nothing is truncated: width 3 on an 800x600 display gives 3 * 600 / 800 =
        /// 2.25.
        /// </summary>
        public double FractalHeight { get { return FractalWidth * DisplayHeight / DisplayWidth; } }

        public double FractalXCenter { get; private set; }
        public double FractalYCenter { get; private set; }

        public FractalImage(int displayWidth, int displayHeight, float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter)
        {
            FractalCR = cR;
            FractalCI = cI;
            FractalWidth = fractalWidth;
            FractalXCenter = fractalXCenter;
            FractalYCenter = fractalYCenter;
            DisplayWidth = displayWidth;
            DisplayHeight = displayHeight;
        }

        public virtual void SetDisplaySize(int width, int height)
        {
            DisplayWidth = width;
            DisplayHeight = height;
        }
        // When the actual fractal set is changed, with different fractal dimensions
        public void SetFractalSettings(float cR, float cI, double width, double xCenter, double yCenter)
        {
            FractalCR = cR;
            FractalCI = cI;
            FractalWidth = width;
            FractalXCenter = xCenter;
            FractalYCenter = yCenter;
        }
        /// <summary>
        /// The centre moves using the old width and height before the width shrinks, which keeps
        /// the point at relXPos of the width from the centre at the same relative screen spot:
        /// width 4, zoomFactor 0.5, relXPos 0.25 moves the centre by 0.5 and leaves width 2, so
        /// that point sits 0.5 = 0.25 * 2 from the new centre.
        /// </summary>
        public void ZoomIn(double zoomFactor, double relXPos, double relYPos)
        {
            FractalXCenter += relXPos * FractalWidth * zoomFactor;
            FractalYCenter += relYPos * FractalHeight * zoomFactor;
            FractalWidth *= (1 - zoomFactor);
        }
        /// <summary>
        /// Dividing by (1 - zoomFactor) undoes ZoomIn's width change for the same factor, while the
        /// centre stays put: width 2 with factor 0.5 becomes 4.
        /// </summary>
        public void ZoomOut(double zoomFactor)
        {
            FractalWidth = FractalWidth / (1.0 - zoomFactor);
        }
        public void AnimateCR(float delta)
        {
            FractalCR += delta;
        }
        public void AnimateCI(float delta)
        {
            FractalCI += delta;
        }

        public abstract void RenderFractal();
    }

    class GPUFractalImage : FractalImage
    {
        GPU gpu;
        Window parentWindow;
        GPUFractalGenerator fractalGenerator;
        SurfaceQueueInteropHelper renderingHelper;

        public GPUFractalImage(GPU gpu, Window parentWindow, int displayWidth, int displayHeight, float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter) : base(displayWidth, displayHeight, cR, cI, fractalWidth, fractalXCenter, fractalYCenter)
        {
            this.gpu = gpu;
            this.parentWindow = parentWindow;

            // The helper draws into this D3DImage, so it must be the Image's Source for frames to
            // appear.
            D3DImage d3dImage = new D3DImage();
            Source = d3dImage;

            fractalGenerator = new GPUFractalGenerator(gpu);

            renderingHelper = new SurfaceQueueInteropHelper(gpu.Device);
            renderingHelper.D3DImage = d3dImage;
            // The helper calls GenerateFractal with a surface pointer whenever a frame is
            // requested.
            renderingHelper.RenderD2D = GenerateFractal;
            renderingHelper.HWND = new WindowInteropHelper(parentWindow).Handle;
            renderingHelper.SetPixelSize((uint)displayWidth, (uint)displayHeight);
        }

        public override void SetDisplaySize(int width, int height)
        {
            base.SetDisplaySize(width, height);
            // The helper's surface must match the display size, because GenerateFractal copies a
            // texture of that size into it; this doesn't redraw.
            renderingHelper.SetPixelSize((uint)width, (uint)height);
        }

        public override void RenderFractal()
        {
            // This only queues a frame; the drawing happens later when the helper calls
            // GenerateFractal.
            renderingHelper.RequestRenderD2D();
        }

        private void GenerateFractal(IntPtr pIDXGISurface)
        {
            Texture2D surfaceTexture = Texture2D.FromDXGINativeSurface(pIDXGISurface);
            Texture2D resultTexture = fractalGenerator.RenderFractal(DisplayWidth, DisplayHeight, FractalCR, FractalCI, FractalWidth, FractalXCenter, FractalYCenter);
            // Subresource 0 of the generated texture is copied whole to the surface's origin,
            // relying on both having the display size.
            gpu.Context.CopySubresourceRegion(surfaceTexture, 0, 0, 0, 0, resultTexture, 0);
        }
    }

    class CPUFractalImage : FractalImage
    {
        CPUFractalGenerator fractalGenerator;
        WriteableBitmap fractalBitmap;

        public CPUFractalImage(int displayWidth, int displayHeight, float cR, float cI, double fractalWidth, double fractalXCenter, double fractalYCenter) : base(displayWidth, displayHeight, cR, cI, fractalWidth, fractalXCenter, fractalYCenter)
        {
            // Bgra32 gives four bytes per pixel, matching the stride used in RenderFractal.
            fractalBitmap = new WriteableBitmap(displayWidth, displayHeight, 0, 0, PixelFormats.Bgra32, null);
            Source = fractalBitmap;

            fractalGenerator = new CPUFractalGenerator();
        }

        public override void SetDisplaySize(int width, int height)
        {
            // A collapsed container has no pixels to draw, and a bitmap needs at least one, so the
            // picture keeps its last size until the container opens again.
            if (width == 0 || height == 0)
                return;
            base.SetDisplaySize(width, height);
            // A WriteableBitmap keeps the size it was made with, so a new one is made and set as
            // Source.
            fractalBitmap = new WriteableBitmap(width, height, 0, 0, PixelFormats.Bgra32, null);
            Source = fractalBitmap;
            RenderFractal();
        }

        public override void RenderFractal()
        {
            byte[] imageBytes = fractalGenerator.RenderFractalToArray(DisplayWidth, DisplayHeight, FractalCR, FractalCI, FractalWidth, FractalXCenter, FractalYCenter);
            // Stride is four bytes per Bgra32 pixel. SetDisplaySize makes a bitmap of each new
            // size, so the bitmap always has the display size.
            fractalBitmap.WritePixels(new Int32Rect(0, 0, DisplayWidth, DisplayHeight), imageBytes, DisplayWidth * 4, 0);
        }
    }
}
