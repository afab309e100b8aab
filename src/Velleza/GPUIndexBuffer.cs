using System;
using OpenTK.Graphics.ES20;

namespace Velleza
{
    /// <summary>
    /// 16-bit triangle indices with a GL element buffer. A dynamic buffer is sent again by every
    /// Shader2D.Draw; a static one only by Upload.
    /// </summary>
    public class GPUIndexBuffer
    {
        private readonly short[] _indices;
        internal readonly bool Dynamic;
        internal int Handle = -1;

        public GPUIndexBuffer(int count, bool dynamic)
        {
            _indices = new short[count];
            Dynamic = dynamic;
        }

        public short this[int index]
        {
            set { _indices[index] = value; }
        }

        /// <summary>
        /// Sends all indices and leaves the buffer bound.
        /// </summary>
        public void Upload(bool staticDraw)
        {
            if (Handle == -1)
                GL.GenBuffers(1, out Handle);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, Handle);
            GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)(_indices.Length * sizeof(short)), _indices, staticDraw ? BufferUsage.StaticDraw : BufferUsage.StreamDraw);
        }
    }
}
