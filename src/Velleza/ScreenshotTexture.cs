using OpenTK.Graphics.ES20;

namespace Velleza
{
    /// <summary>
    /// Copy of what has been drawn on the screen so far, taken when it is created (pending quads
    /// are flushed first). GL rows start at the bottom, so the picture is upside down as a
    /// texture: v = 1 is the top of the screen.
    /// </summary>
    public class ScreenshotTexture : Texture
    {
        public ScreenshotTexture()
        {
            Render2D.Flush();
            IsScreenShot = true;
            Width = Device.screenWidth;
            Height = Device.screenHeight;
            GL.GenTextures(1, out Handle);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, Handle);
            GL.CopyTexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, 0, 0, Width, Height, 0);
        }

        public void dispose()
        {
            Dispose();
        }
    }
}
