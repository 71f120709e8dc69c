// Stand-in for Managed DirectX 1.1 Direct3D: the device draws into a System.Drawing back buffer
// and Present shows it in the window it was created for.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware = 1 }

    [Flags]
    public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, PureDevice = 0x10 }

    public enum Format { Unknown = 0, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23 }

    public enum SwapEffect { Discard = 1 }

    [Flags]
    public enum ClearFlags { Target = 1 }

    public enum RenderStates { Lighting = 137, AlphaBlendEnable = 27 }

    public enum TextureArgument { TextureColor = 2 }

    public enum BackBufferType { Mono = 0 }

    public enum TextureFilter { None = 0 }

    public enum PrimitiveType { TriangleList = 4 }

    [Flags]
    public enum VertexFormats { Transformed = 0x4, Diffuse = 0x40, Texture1 = 0x100 }

    public class DeviceLostException : DirectXException
    {
    }

    public class DeviceNotResetException : DirectXException
    {
    }

    public class PresentParameters : ICloneable
    {
        public bool Windowed;
        public int BackBufferWidth;
        public int BackBufferHeight;
        public Format BackBufferFormat;
        public int BackBufferCount;
        public SwapEffect SwapEffect;

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public struct DeviceCaps
    {
        /// <summary>
        /// Always false in this stub, unlike Direct3D, which reports what the adapter actually
        /// supports.
        /// </summary>
        public bool SupportsHardwareTransformAndLight { get { return false; } }
        public bool SupportsPureDevice { get { return false; } }
    }

    public struct Caps
    {
        public DeviceCaps DeviceCaps { get { return new DeviceCaps(); } }
    }

    /// <summary>
    /// The only adapter is the software one of this stand-in.
    /// </summary>
    public static class Manager
    {
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType)
        {
            return new Caps();
        }

        /// <summary>
        /// Always true whatever the formats in this stub, unlike Direct3D, which checks that the
        /// adapter supports them.
        /// </summary>
        public static bool CheckDeviceType(int adapter, DeviceType checkType, Format displayFormat, Format backBufferFormat, bool windowed)
        {
            return true;
        }
    }

    public class RenderStateManager
    {
        public bool Lighting { get; set; }
    }

    public class TextureState
    {
        public TextureArgument ColorArgument1 { get; set; }
    }

    public class TextureStateManagerCollection
    {
        private readonly TextureState[] stages = { new TextureState(), new TextureState() };

        public TextureState this[int stage]
        {
            get { return stages[stage]; }
        }
    }

    public class Device : IDisposable
    {
        private readonly Control window;
        private PresentParameters presentParameters;
        private Bitmap backBuffer;
        private Graphics canvas;
        private Texture currentTexture;

        public event EventHandler Disposing;
        public event EventHandler DeviceLost;
        public event EventHandler DeviceReset;

        public bool Disposed { get; private set; }
        public RenderStateManager RenderState { get; private set; }
        public TextureStateManagerCollection TextureState { get; private set; }
        public VertexFormats VertexFormat { get; set; }

        public PresentParameters PresentationParameters
        {
            get { return presentParameters; }
        }

        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags,
            params PresentParameters[] presentationParameters)
        {
            window = Control.FromHandle(renderWindowHandle);
            window.Paint += OnWindowPaint;
            RenderState = new RenderStateManager();
            TextureState = new TextureStateManagerCollection();
            CreateBackBuffer(presentationParameters[0]);
        }

        private void CreateBackBuffer(PresentParameters parameters)
        {
            presentParameters = (PresentParameters)parameters.Clone();
            if (canvas != null)
            {
                canvas.Dispose();
                backBuffer.Dispose();
            }
            backBuffer = new Bitmap(Math.Max(1, parameters.BackBufferWidth), Math.Max(1, parameters.BackBufferHeight),
                PixelFormat.Format32bppArgb);
            canvas = Graphics.FromImage(backBuffer);
            canvas.InterpolationMode = InterpolationMode.NearestNeighbor;
            canvas.PixelOffsetMode = PixelOffsetMode.Half;
        }

        private void OnWindowPaint(object sender, PaintEventArgs e)
        {
            if (!Disposed)
                e.Graphics.DrawImageUnscaled(backBuffer, 0, 0);
        }

        public void Reset(params PresentParameters[] presentationParameters)
        {
            if (DeviceLost != null) DeviceLost(this, EventArgs.Empty);
            CreateBackBuffer(presentationParameters[0]);
            if (DeviceReset != null) DeviceReset(this, EventArgs.Empty);
        }

        /// <summary>
        /// Never throws in this stub, unlike Direct3D, which throws DeviceLostException or
        /// DeviceNotResetException once the device is lost.
        /// </summary>
        public void TestCooperativeLevel()
        {
        }

        /// <summary>
        /// The flags, zdepth and stencil are ignored and the whole back buffer takes the colour,
        /// unlike Direct3D, which clears only the buffers named in the flags.
        /// </summary>
        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            canvas.Clear(color);
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        /// <summary>
        /// The back buffer reaches the window only when the window next paints, unlike Direct3D,
        /// whose Present shows it at once.
        /// </summary>
        public void Present()
        {
            window.Invalidate();
        }

        /// <summary>
        /// Ignores the state and its value, unlike Direct3D, which sets them.
        /// </summary>
        public void SetRenderState(RenderStates state, bool value)
        {
        }

        public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType type)
        {
            return new Surface(this.backBuffer, false);
        }

        public Surface CreateOffscreenPlainSurface(int width, int height, Format format, Pool pool)
        {
            return new Surface(new Bitmap(width, height, PixelFormat.Format32bppArgb), true);
        }

        public void StretchRectangle(Surface sourceSurface, Rectangle sourceRectangle, Surface destSurface,
            Rectangle destRectangle, TextureFilter filter)
        {
            Graphics target = destSurface.Bitmap == backBuffer ? canvas : Graphics.FromImage(destSurface.Bitmap);
            target.DrawImage(sourceSurface.Bitmap, destRectangle, sourceRectangle, GraphicsUnit.Pixel);
            if (target != canvas) target.Dispose();
        }

        public void SetTexture(int stage, Texture texture)
        {
            currentTexture = texture;
        }

        /// <summary>
        /// Draws a triangle list of CustomVertex.TransformedColoredTextured quads (two triangles each,
        /// axis-aligned, as BitmapFont's FontBox builds them) with the current texture.
        /// </summary>
        public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData)
        {
            // Unlike Direct3D, which rasterises each triangle and blends the colours of its
            // vertices, this ignores primitiveType. It takes each group of six vertices as one
            // quad and draws that quad's bounding box with the first vertex's colour. Vertices
            // that don't fill a group of six are skipped.
            CustomVertex.TransformedColoredTextured[] vertices = (CustomVertex.TransformedColoredTextured[])vertexStreamZeroData;
            canvas.InterpolationMode = InterpolationMode.Bilinear;
            for (int first = 0; first + 6 <= primitiveCount * 3; first += 6)
            {
                float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
                float u0 = float.MaxValue, v0 = float.MaxValue, u1 = float.MinValue, v1 = float.MinValue;
                for (int i = first; i < first + 6; i++)
                {
                    left = Math.Min(left, vertices[i].X); right = Math.Max(right, vertices[i].X);
                    top = Math.Min(top, vertices[i].Y); bottom = Math.Max(bottom, vertices[i].Y);
                    u0 = Math.Min(u0, vertices[i].Tu); u1 = Math.Max(u1, vertices[i].Tu);
                    v0 = Math.Min(v0, vertices[i].Tv); v1 = Math.Max(v1, vertices[i].Tv);
                }
                RectangleF source = new RectangleF(u0 * currentTexture.Width, v0 * currentTexture.Height,
                    (u1 - u0) * currentTexture.Width, (v1 - v0) * currentTexture.Height);
                canvas.DrawImage(currentTexture.GetImage(vertices[first].Color),
                    new RectangleF(left, top, right - left, bottom - top), source, GraphicsUnit.Pixel);
            }
            canvas.InterpolationMode = InterpolationMode.NearestNeighbor;
        }

        internal void DrawTexture(Texture texture, Rectangle source, System.Drawing.Drawing2D.Matrix transform, int color)
        {
            canvas.Transform = transform;
            canvas.DrawImage(texture.GetImage(color), new Rectangle(0, 0, source.Width, source.Height), source, GraphicsUnit.Pixel);
            canvas.ResetTransform();
        }

        internal void DrawLines(Vector2[] points, float width, Color color)
        {
            PointF[] linePoints = new PointF[points.Length];
            for (int i = 0; i < points.Length; i++)
                linePoints[i] = new PointF(points[i].X, points[i].Y);
            using (Pen pen = new Pen(color, width))
                canvas.DrawLines(pen, linePoints);
        }

        public void Dispose()
        {
            if (Disposed)
                return;
            if (Disposing != null) Disposing(this, EventArgs.Empty);
            Disposed = true;
            window.Paint -= OnWindowPaint;
            canvas.Dispose();
            backBuffer.Dispose();
        }
    }
}
