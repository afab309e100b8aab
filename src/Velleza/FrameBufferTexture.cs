using OpenTK.Graphics.ES20;

namespace Velleza
{
    /// <summary>
    /// Texture that Render2D can draw into (setRenderTarget). Needs a current GL context.
    /// </summary>
    public class FrameBufferTexture : Texture
    {
        public FrameBufferTexture(int width, int height)
        {
            CreateFrameBuffer(width, height);
        }

        /// <summary>
        /// Size of the GL texture; the same as Width and Height.
        /// </summary>
        public int hwWidth => Width;
        public int hwHeight => Height;

        public void Bind()
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, FBOHandle);
        }
    }
}
