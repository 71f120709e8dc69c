// Stand-in for Managed DirectX 1.1 Direct3D and D3DX textures and surfaces: real pixels, read
// from image files through System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public enum Pool { Default = 0, Managed = 1 }

    public enum Usage { None = 0 }

    public enum Filter { None = 1, Linear = 3 }

    [Flags]
    public enum LockFlags { ReadOnly = 0x10, NoSystemLock = 0x800, DoNotWait = 0x4000 }

    public struct ImageInformation
    {
        public int Width;
        public int Height;
        public Format Format;
    }

    public struct SurfaceDescription
    {
        public int Width;
        public int Height;
    }

    public class Texture : IDisposable
    {
        internal readonly int Width;
        internal readonly int Height;
        private readonly int[] pixels;           // ARGB, row by row
        private readonly Dictionary<int, Bitmap> images = new Dictionary<int, Bitmap>();
        private uint[,] lockedPixels;
        private LockFlags lockFlags;

        public int LevelOfDetail { get; set; }

        internal Texture(int[] pixels, int width, int height)
        {
            this.pixels = pixels;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The level is ignored and the texture's own size always comes back, unlike Direct3D,
        /// where each mipmap level is smaller.
        /// </summary>
        public SurfaceDescription GetLevelDescription(int level)
        {
            SurfaceDescription description;
            description.Width = Width;
            description.Height = Height;
            return description;
        }

        public void PreLoad()
        {
        }

        /// <summary>
        /// Hands out the pixels as a [height, width] array of the requested element type (uint).
        /// </summary>
        public Array LockRectangle(Type typeLock, int level, LockFlags flags, params int[] ranks)
        {
            // The requested type, level and ranks are ignored in this stub. It always gives a copy
            // shaped as uint[Height, Width], unlike Direct3D, which builds the array the arguments
            // ask for.
            lockFlags = flags;
            lockedPixels = new uint[Height, Width];
            Buffer.BlockCopy(pixels, 0, lockedPixels, 0, pixels.Length * 4);
            return lockedPixels;
        }

        /// <summary>
        /// Writes the locked array back, unless it was locked read-only.
        /// </summary>
        public void UnlockRectangle(int level)
        {
            if ((lockFlags & LockFlags.ReadOnly) == 0)
            {
                Buffer.BlockCopy(lockedPixels, 0, pixels, 0, pixels.Length * 4);
                ReleaseImages();
            }
            lockedPixels = null;
        }

        /// <summary>
        /// The pixels as a bitmap, each channel multiplied by the ARGB colour (cached per colour).
        /// </summary>
        internal Bitmap GetImage(int color)
        {
            Bitmap image;
            lock (images)
            {
                if (images.TryGetValue(color, out image))
                    return image;

                int[] tinted = (int[])pixels.Clone();
                if (color != -1)
                {
                    for (int i = 0; i < tinted.Length; i++)
                    {
                        int result = 0;
                        for (int shift = 0; shift < 32; shift += 8)
                            result |= ((tinted[i] >> shift & 0xFF) * (color >> shift & 0xFF) / 255) << shift;
                        tinted[i] = result;
                    }
                }
                image = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
                BitmapData data = image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(tinted, 0, data.Scan0, tinted.Length);
                image.UnlockBits(data);
                images[color] = image;
                return image;
            }
        }

        private void ReleaseImages()
        {
            lock (images)
            {
                foreach (Bitmap image in images.Values)
                    image.Dispose();
                images.Clear();
            }
        }

        public void Dispose()
        {
            ReleaseImages();
        }
    }

    public class Surface : IDisposable
    {
        internal readonly Bitmap Bitmap;
        private readonly bool ownsBitmap;

        internal Surface(Bitmap bitmap, bool ownsBitmap)
        {
            Bitmap = bitmap;
            this.ownsBitmap = ownsBitmap;
        }

        /// <summary>
        /// Releases this handle; the device's back buffer stays.
        /// </summary>
        public void Dispose()
        {
            if (ownsBitmap)
                Bitmap.Dispose();
        }
    }

    public static class TextureLoader
    {
        /// <summary>
        /// Keeps the file's size and makes a single level, unlike D3DX, which by default rounds the
        /// size up to powers of two and builds a mipmap chain.
        /// </summary>
        public static Texture FromFile(Device device, string srcFile)
        {
            int width, height;
            int[] pixels = ReadPixels(srcFile, out width, out height);
            return new Texture(pixels, width, height);
        }

        /// <summary>
        /// Loads the image; a size other than the file's gives a texture of that size (nearest texel).
        /// </summary>
        public static Texture FromFile(Device device, string srcFile, int width, int height, int mipLevels, Usage usage,
            Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            // Mip levels, usage, format, pool, both filters and colorKey are ignored: texels
            // matching colorKey stay opaque, unlike D3DX, which makes them transparent black, and
            // scaling always takes the nearest texel.
            int sourceWidth, sourceHeight;
            int[] source = ReadPixels(srcFile, out sourceWidth, out sourceHeight);
            if (sourceWidth == width && sourceHeight == height)
                return new Texture(source, width, height);

            int[] scaled = new int[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    scaled[y * width + x] = source[(y * sourceHeight / height) * sourceWidth + x * sourceWidth / width];
            return new Texture(scaled, width, height);
        }

        public static ImageInformation ImageInformationFromFile(string srcFile)
        {
            using (Image image = OpenImage(srcFile))
            {
                ImageInformation information;
                information.Width = image.Width;
                information.Height = image.Height;
                // Always A8R8G8B8 in this stub, unlike D3DX, which reports the format stored in
                // the file.
                information.Format = Format.A8R8G8B8;
                return information;
            }
        }

        internal static Image OpenImage(string file)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("Image file not found", file);
            return new Bitmap(file);
        }

        private static int[] ReadPixels(string file, out int width, out int height)
        {
            using (Bitmap image = (Bitmap)OpenImage(file))
            {
                width = image.Width;
                height = image.Height;
                int[] pixels = new int[width * height];
                BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
                image.UnlockBits(data);
                return pixels;
            }
        }
    }

    public static class SurfaceLoader
    {
        /// <summary>
        /// The filter and colorKey are ignored, unlike D3DX, which applies them when copying the
        /// image into the surface.
        /// </summary>
        public static void FromFile(Surface surface, string srcFile, Filter filter, int colorKey)
        {
            using (Image image = TextureLoader.OpenImage(srcFile))
            using (Graphics graphics = Graphics.FromImage(surface.Bitmap))
                graphics.DrawImage(image, new Rectangle(0, 0, surface.Bitmap.Width, surface.Bitmap.Height));
        }
    }
}
