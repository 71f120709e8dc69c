// Stand-in for Managed DirectX 1.1 Direct3D and D3DX drawing: sprites, lines, vertices and colours,
// drawn into the device's back buffer.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum SpriteFlags { AlphaBlend = 0x10, DoNotSaveState = 0x80 }

    public struct ColorValue
    {
        public float Red;
        public float Green;
        public float Blue;
        public float Alpha;

        public static ColorValue FromColor(Color color)
        {
            ColorValue value;
            value.Red = color.R / 255f;
            value.Green = color.G / 255f;
            value.Blue = color.B / 255f;
            value.Alpha = color.A / 255f;
            return value;
        }

        public int ToArgb()
        {
            return Color.FromArgb(Channel(Alpha), Channel(Red), Channel(Green), Channel(Blue)).ToArgb();
        }

        private static int Channel(float value)
        {
            return (int)(Math.Max(0f, Math.Min(1f, value)) * 255f + 0.5f);
        }
    }

    public class CustomVertex
    {
        public struct TransformedColoredTextured
        {
            public const VertexFormats Format = VertexFormats.Transformed | VertexFormats.Diffuse | VertexFormats.Texture1;

            public float X;
            public float Y;
            public float Z;
            public float Rhw;
            public int Color;
            public float Tu;
            public float Tv;

            public TransformedColoredTextured(float xvalue, float yvalue, float zvalue, float rhwvalue, int c, float u, float v)
            {
                X = xvalue;
                Y = yvalue;
                Z = zvalue;
                Rhw = rhwvalue;
                Color = c;
                Tu = u;
                Tv = v;
            }
        }
    }

    public class Sprite : IDisposable
    {
        private readonly Device device;

        public Microsoft.DirectX.Matrix Transform { get; set; }
        public bool Disposed { get; private set; }

        public Sprite(Device device)
        {
            this.device = device;
            Transform = Microsoft.DirectX.Matrix.Identity;
        }

        /// <summary>
        /// Flags are ignored and each Draw paints at once, unlike D3DX, which queues sprites
        /// between Begin and End and draws them at End.
        /// </summary>
        public void Begin(SpriteFlags flags)
        {
        }

        public void End()
        {
        }

        public void Draw(Texture srcTexture, Rectangle srcRectangle, Vector3 center, Vector3 position, Color color)
        {
            Draw(srcTexture, srcRectangle, center, position, color.ToArgb());
        }

        /// <summary>
        /// A texel p lands at (p - center + position) * Transform; an empty rectangle is the whole texture.
        /// </summary>
        public void Draw(Texture srcTexture, Rectangle srcRectangle, Vector3 center, Vector3 position, int color)
        {
            // Only the 2D affine parts of Transform are used and every Z is ignored, unlike D3DX,
            // which applies the whole matrix.
            Microsoft.DirectX.Matrix transform = Transform;
            using (System.Drawing.Drawing2D.Matrix placement = new System.Drawing.Drawing2D.Matrix(
                1, 0, 0, 1, position.X - center.X, position.Y - center.Y))
            using (System.Drawing.Drawing2D.Matrix spriteTransform = new System.Drawing.Drawing2D.Matrix(
                transform.M11, transform.M12, transform.M21, transform.M22, transform.M41, transform.M42))
            {
                placement.Multiply(spriteTransform, MatrixOrder.Append);
                device.DrawTexture(srcTexture, Whole(srcTexture, srcRectangle), placement, color);
            }
        }

        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, SizeF destinationSize, PointF position, Color color)
        {
            Draw2D(srcTexture, srcRectangle, destinationSize, PointF.Empty, 0, position, color);
        }

        /// <summary>
        /// Moved by minus the rotation center (in pixels of the source rectangle), scaled to the destination
        /// size, rotated by the angle, then moved by the position: the rotation center lands on the position.
        /// </summary>
        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, SizeF destinationSize, PointF rotationCenter,
            float rotationAngle, PointF position, Color color)
        {
            Rectangle source = Whole(srcTexture, srcRectangle);
            using (System.Drawing.Drawing2D.Matrix transform = new System.Drawing.Drawing2D.Matrix())
            {
                transform.Translate(-rotationCenter.X, -rotationCenter.Y);
                transform.Scale(destinationSize.Width / source.Width, destinationSize.Height / source.Height, MatrixOrder.Append);
                transform.Rotate((float)(rotationAngle * 180 / Math.PI), MatrixOrder.Append);
                transform.Translate(position.X, position.Y, MatrixOrder.Append);
                device.DrawTexture(srcTexture, source, transform, color.ToArgb());
            }
        }

        private static Rectangle Whole(Texture texture, Rectangle rectangle)
        {
            return rectangle.IsEmpty ? new Rectangle(0, 0, texture.Width, texture.Height) : rectangle;
        }

        public void OnLostDevice()
        {
        }

        public void OnResetDevice()
        {
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    public class Line : IDisposable
    {
        private readonly Device device;

        public float Width { get; set; }
        /// <summary>
        /// Kept but never used when drawing, unlike D3DX, which antialiases the line when this is
        /// set.
        /// </summary>
        public bool Antialias { get; set; }

        public Line(Device device)
        {
            this.device = device;
            Width = 1;
        }

        public void Begin()
        {
        }

        public void End()
        {
        }

        /// <summary>
        /// A polyline of Width pixels, in screen coordinates.
        /// </summary>
        public void Draw(Vector2[] vertexList, Color color)
        {
            device.DrawLines(vertexList, Width, color);
        }

        public void Dispose()
        {
        }
    }
}
