/*
 * Wraps one OpenGL ES texture, and optionally a framebuffer and packed depth-stencil renderbuffer,
 * together with its pixel size. Load picks a path by argument type: an asset path or byte array is
 * decoded through Android's BitmapFactory, and an IntPtr is copied into GPU memory by UploadToGPU.
 * CreateFrameBuffer instead allocates an empty texture to render into. Every GL call needs the GL
 * context, which is why the finalizer queues Dispose on the game thread; Dispose releases whatever
 * handles are set and marks them -1.
 */
namespace Velleza
{
	using System;
	using System.Linq;
	using System.Text;
	using Android.Content.Res;
	using Android.Graphics;
	using Android.Opengl;
	using OpenTK.Graphics.ES20;
	using System.IO;
	using Android.Views;

	public class Texture
	{
		private const RenderbufferInternalFormat GL_DEPTH24_STENCIL8_OES = (RenderbufferInternalFormat)0x88F0;
		/// <summary>
		/// Result of the extension check in CreateFrameBuffer, shared by every instance; null until
		/// the first call queries the extension string, then reused for the rest of the process.
		/// </summary>
		private static bool? HasPackedDepthStencilBuffer;

		/// <summary>
		/// Zero width or height means nothing was decoded or allocated; Texture2D.get uses this to
		/// fall back from .png to .jpg.
		/// </summary>
		public bool Valid => Width > 0 && Height > 0;
		public int Width;
		public int Height;
		public bool IsScreenShot;
		public int AtlasId = -1;

		/// <summary>
		/// GL object names; -1 marks a handle not yet created or already released.
		/// </summary>
		public int Handle = -1;
		public int FBOHandle = -1;
		public int DepthAndStencilHandle = -1;

		/// <summary>
		/// Does nothing here; subclasses can override it to upload pending pixels before bind.
		/// </summary>
		public virtual void Sync()
		{
		}
		~Texture()
		{
			// GL calls need the GL context, so the deletes run on the game thread.
			Threading.RunOnGameThread(Dispose);
		}

		public void Dispose()
		{
			if (FBOHandle != -1)
				GL.DeleteFramebuffers(1, new[] { FBOHandle });
			if (DepthAndStencilHandle != -1)
				GL.DeleteRenderbuffers(1, ref DepthAndStencilHandle);
			if (Handle != -1)
				GL.DeleteTexture(Handle);

			// Resetting to -1 makes a second Dispose, such as the one queued by the finalizer, do
			// nothing.
			FBOHandle = Handle = DepthAndStencilHandle = -1;
		}

		unsafe void DecodeFromStream(Stream stream, bool isAlphaJpeg = false)
		{
            try
            {
                // InScaled false keeps the bitmap at the file's pixel size instead of scaling it
                // by screen density.
                var opts = new BitmapFactory.Options
                {
                    InScaled = false,
                    InDither = false,
                    InJustDecodeBounds = false,
                    InPurgeable = true,
                    InInputShareable = true,
                };
                var bitmap = BitmapFactory.DecodeStream(stream, null, opts);
                // Data storage is ARGB
                if (bitmap != null)
                {
                    // An alpha JPEG holds color in the top half of the image and an alpha mask in
                    // the bottom half, so the texture gets half the bitmap's height.
                    if (isAlphaJpeg)
                    {
                        var pixels = new int[bitmap.Width * bitmap.Height];
                        bitmap.GetPixels(pixels, 0, bitmap.Width, 0, 0, bitmap.Width, bitmap.Height);
                        int width = bitmap.Width, height = bitmap.Height / 2;
                        // Byte distance from a pixel in the top half to the same pixel in the
                        // bottom half, plus 1 to read that pixel's second byte as alpha. For a 4x8
                        // bitmap, height is 4 and the offset is 4*4*4+1 = 65.
                        int alphaOffs = bitmap.Width * height * 4 + 1;
                        fixed (int* scan0 = pixels)
                        {
                            // Pixels are ARGB ints; on a little-endian device each sits in memory
                            // as bytes B, G, R, A.
                            var src = (byte*)scan0;
                            for (int i = 0; i < width * height; i++)
                            {
                                var a = src[alphaOffs];
                                float f = a / 255f;
                                // Each step swaps bytes 0 and 2 to give R, G, B, A order for the
                                // RGBA upload, multiplies the color by alpha (premultiplied alpha)
                                // and writes alpha into byte 3. For a = 128, f is about 0.5 and a
                                // red of 200 becomes 100.
                                var temp = *src;
                                *src = (byte)(src[2] * f);
                                src[1] = (byte)(src[1] * f);
                                src[2] = (byte)(temp * f);
                                src[3] = a;
                                src += 4;
                            }
                            Width = width;
                            Height = height;
                            // Only the top half is uploaded; the bottom half of the array is read
                            // for alpha but never sent.
                            UploadToGPU((IntPtr)scan0);
                        }
                    }
                    else
                    {
                        Width = bitmap.Width;
                        Height = bitmap.Height;

                        Handle = GL.GenTexture();
                        GL.ActiveTexture(TextureUnit.Texture0);
                        GL.BindTexture(TextureTarget.Texture2D, Handle);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
                        // Unpack alignment 1 tells GL that source rows carry no padding bytes.
                        GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
                        GLUtils.TexImage2D((int)TextureTarget.Texture2D, 0, bitmap, 0);
                    }
                    bitmap.Recycle();
                }
            }
			catch(Exception e)
            {
                // Errors are only logged, so a failure while decoding leaves Width and Height at
                // zero and Valid false.
                Console.WriteLine(e.Message);
            }
        }

        public void UploadToGPU(IntPtr buffer)
        {
            GL.ActiveTexture(TextureUnit.Texture0);
            // Storage is allocated only while Handle is -1, so later uploads reuse that size.
            // Width and Height must be set before the first call, and the buffer must hold
            // Width*Height*4 RGBA bytes.
            if (Handle == -1)
            {
                GL.GenTextures(1, out Handle);
                GL.BindTexture(TextureTarget.Texture2D, Handle);
                GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, Width, Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            }
            else
                GL.BindTexture(TextureTarget.Texture2D, Handle);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, Width, Height, PixelFormat.Rgba, PixelType.UnsignedByte, buffer);
        }

		/// <summary>
		/// Dispatches on the argument's runtime type; any other type loads nothing. The callback
		/// runs synchronously in every case, even when loading failed, so it should check Valid.
		/// </summary>
		public void Load(object args, Action<Texture> callback = null)
        {
			if (args is string str)
			{
				var data = Asset.Load<byte[]>(str);
				if (data != null)
					DecodeFromStream(new MemoryStream(data), str.EndsWith(".ajpg"));
			}
			else if (args is byte[] byteArgs)
				DecodeFromStream(new MemoryStream(byteArgs));
            else if (args is IntPtr ptr)
                UploadToGPU(ptr);
            if (callback != null)
				callback(this);
		}

		/// <summary>
		/// Sends pending pixels (Sync), binds to the texture unit and sets filters and wrapping.
		/// </summary>
		public void bind(int unit, int minFilter, int magFilter, int wrapS, int wrapT)
		{
			Sync();
			GL.ActiveTexture(TextureUnit.Texture0 + unit);
			GL.BindTexture(TextureTarget.Texture2D, Handle);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, minFilter);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, magFilter);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, wrapS);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, wrapT);
		}

        public void CreateFrameBuffer(int width, int height, bool hasDepthAndStencil = false)
        {
            // Releases any previous texture, framebuffer and renderbuffer before creating new
            // ones, so calling this again resizes the target.
            Dispose();
            if (!HasPackedDepthStencilBuffer.HasValue)
            {
                var ext = GL.GetString(StringName.Extensions);
                HasPackedDepthStencilBuffer = (ext != null && (ext.Contains("GL_OES_packed_depth_stencil") || ext.Contains("GL_EXT_packed_depth_stencil")));
            }
            // Without packed depth-stencil support the request is dropped silently and only the
            // color attachment is created.
            if (!HasPackedDepthStencilBuffer.Value)
                hasDepthAndStencil = false;
            Width = width;
            Height = height;
            GL.GenTextures(1, out Handle);
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
            GL.BindTexture(TextureTarget.Texture2D, Handle);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Nearest);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, Width, Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);

            GL.GenFramebuffers(1, out FBOHandle);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, FBOHandle);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferSlot.ColorAttachment0, TextureTarget.Texture2D, Handle, 0);
            if (hasDepthAndStencil)
            {
                GL.GenRenderbuffers(1, out DepthAndStencilHandle);
                GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, DepthAndStencilHandle);
                // One renderbuffer in the packed format serves as both the depth and the stencil
                // attachment below.
                GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, GL_DEPTH24_STENCIL8_OES, width, height);
                GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);
                GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferSlot.DepthAttachment, RenderbufferTarget.Renderbuffer, DepthAndStencilHandle);
                GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferSlot.StencilAttachment, RenderbufferTarget.Renderbuffer, DepthAndStencilHandle);
            }
            // Texture 0 and framebuffer 0 are left bound, so callers must bind FBOHandle
            // themselves before drawing into it.
            GL.BindTexture(TextureTarget.Texture2D, 0);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        }
    }
}
