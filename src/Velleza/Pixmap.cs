using System;
using OpenTK.Graphics.ES20;

namespace Velleza
{
    /// <summary>
    /// Texture with a CPU copy of its pixels, four bytes R, G, B, A per pixel, row 0 at the top.
    /// Changed rows are sent to the GPU when the texture is next bound (Sync).
    /// </summary>
    public class Pixmap : Texture
    {
        public readonly byte[] Pixels;
        private int _dirtyTop, _dirtyBottom;

        public Pixmap(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new byte[width * height * 4];
            // The first bind then creates the GL texture, blank.
            MarkDirty(0, 0, width, height);
        }

        /// <summary>
        /// The colour is 0xRRGGBBAA.
        /// </summary>
        public void SetPixel(int x, int y, uint rgba)
        {
            int i = (y * Width + x) * 4;
            Pixels[i] = (byte)(rgba >> 24);
            Pixels[i + 1] = (byte)(rgba >> 16);
            Pixels[i + 2] = (byte)(rgba >> 8);
            Pixels[i + 3] = (byte)rgba;
        }

        /// <summary>
        /// ES 2.0 cannot upload part of a row from a wider array, so whole rows y..y+height are
        /// sent; x and width only say what changed.
        /// </summary>
        public void MarkDirty(int x, int y, int width, int height)
        {
            if (_dirtyBottom <= _dirtyTop)
            {
                _dirtyTop = y;
                _dirtyBottom = y + height;
            }
            else
            {
                _dirtyTop = Math.Min(_dirtyTop, y);
                _dirtyBottom = Math.Max(_dirtyBottom, y + height);
            }
        }

        public override unsafe void Sync()
        {
            if (_dirtyBottom <= _dirtyTop)
                return;
            fixed (byte* p = Pixels)
            {
                if (Handle == -1)
                    UploadToGPU((IntPtr)p);
                else
                {
                    GL.BindTexture(TextureTarget.Texture2D, Handle);
                    GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
                    GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, _dirtyTop, Width, _dirtyBottom - _dirtyTop, PixelFormat.Rgba, PixelType.UnsignedByte, (IntPtr)(p + _dirtyTop * Width * 4));
                }
            }
            _dirtyTop = _dirtyBottom = 0;
        }

        /// <summary>
        /// Copies a width x height block from (srcX, srcY) to (dstX, dstY) in this pixmap.
        /// </summary>
        public void Copy(int srcX, int srcY, int width, int height, int dstX, int dstY)
        {
            for (int row = 0; row < height; row++)
                Array.Copy(Pixels, ((srcY + row) * Width + srcX) * 4, Pixels, ((dstY + row) * Width + dstX) * 4, width * 4);
        }

        /// <summary>
        /// Box blur of the block, all four channels, radius pixels each way: horizontal pass, then
        /// vertical. Pixels outside the block count as transparent.
        /// </summary>
        public void Blur(int x, int y, int width, int height, int radius)
        {
            var line = new int[Math.Max(width, height) * 4];
            for (int pass = 0; pass < 2; pass++)
            {
                int lines = pass == 0 ? height : width, length = pass == 0 ? width : height;
                for (int l = 0; l < lines; l++)
                {
                    // i-th pixel of line l: along x in pass 0, along y in pass 1.
                    Func<int, int> at = i => pass == 0 ? ((y + l) * Width + x + i) * 4 : ((y + i) * Width + x + l) * 4;
                    for (int i = 0; i < length; i++)
                        for (int c = 0; c < 4; c++)
                        {
                            int sum = 0;
                            for (int k = Math.Max(0, i - radius); k <= Math.Min(length - 1, i + radius); k++)
                                sum += Pixels[at(k) + c];
                            line[i * 4 + c] = sum / (radius * 2 + 1);
                        }
                    for (int i = 0; i < length; i++)
                        for (int c = 0; c < 4; c++)
                            Pixels[at(i) + c] = (byte)line[i * 4 + c];
                }
            }
        }
    }
}
