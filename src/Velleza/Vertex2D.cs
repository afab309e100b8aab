using System.Runtime.InteropServices;

namespace Velleza
{
    /// <summary>
    /// One vertex as the GPU reads it, 24 bytes: position xyz, premultiplied colour as four
    /// normalized bytes, texture coordinate uv.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex2D
    {
        public float X, Y, Z;
        public Color Color;
        public float U, V;
    }
}
