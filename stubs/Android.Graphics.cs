// Stands in for Android.Graphics' BitmapFactory and Bitmap (Xamarin.Android): PNG and JPEG are
// decoded with StbImageSharp.
using System.IO;
using StbImageSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        /// <summary>
        /// Rows top to bottom, 4 bytes R, G, B, A per pixel, not premultiplied.
        /// </summary>
        internal byte[] rgba;

        public int Width { get; internal set; }
        public int Height { get; internal set; }

        /// <summary>
        /// Copies the area as ARGB ints, not premultiplied.
        /// </summary>
        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            for (int row = 0; row < height; row++)
                for (int col = 0; col < width; col++)
                {
                    int i = ((y + row) * Width + x + col) * 4;
                    pixels[offset + row * stride + col] = rgba[i + 3] << 24 | rgba[i] << 16 | rgba[i + 1] << 8 | rgba[i + 2];
                }
        }

        public void Recycle()
        {
            rgba = null;
        }
    }

    public class BitmapFactory
    {
        public class Options
        {
            public bool InScaled { get; set; }
            public bool InDither { get; set; }
            public bool InJustDecodeBounds { get; set; }
            public bool InPurgeable { get; set; }
            public bool InInputShareable { get; set; }
        }

        public static Bitmap DecodeStream(Stream stream, object outPadding, Options opts)
        {
            var image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            return new Bitmap { rgba = image.Data, Width = image.Width, Height = image.Height };
        }
    }
}
