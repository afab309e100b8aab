using System;

namespace Velleza
{
    /// <summary>
    /// Client-side vertex array that Shader2D.Draw streams to a GL buffer. Positions are written
    /// already transformed by the given 2D matrix: x' = m00 x + m01 y + m02, y' = m10 x + m11 y +
    /// m12.
    /// </summary>
    public class VertexBuffer2D
    {
        public readonly Vertex2D[] Vertices;

        internal int Handle = -1;

        public VertexBuffer2D(int capacity)
        {
            Vertices = new Vertex2D[capacity];
        }

        private void Set(int index, float x, float y, float z, ref Color color, float u, float v)
        {
            ref var p = ref Vertices[index];
            p.X = x;
            p.Y = y;
            p.Z = z;
            p.Color = color;
            p.U = u;
            p.V = v;
        }

        /// <summary>
        /// Four corners, clockwise from top-left; returns the number of quads written, 1.
        /// </summary>
        public int Quad(int index, Matrix2D m, ref Color color, float x1, float y1, float z1, float x2, float y2, float z2, float x3, float y3, float z3, float x4, float y4, float z4, float u1, float v1, float u2, float v2, float u3, float v3, float u4, float v4)
        {
            Set(index, x1 * m.m00 + y1 * m.m01 + m.m02, x1 * m.m10 + y1 * m.m11 + m.m12, z1, ref color, u1, v1);
            Set(index + 1, x2 * m.m00 + y2 * m.m01 + m.m02, x2 * m.m10 + y2 * m.m11 + m.m12, z2, ref color, u2, v2);
            Set(index + 2, x3 * m.m00 + y3 * m.m01 + m.m02, x3 * m.m10 + y3 * m.m11 + m.m12, z3, ref color, u3, v3);
            Set(index + 3, x4 * m.m00 + y4 * m.m01 + m.m02, x4 * m.m10 + y4 * m.m11 + m.m12, z4, ref color, u4, v4);
            return 1;
        }

        public int Quad(int index, Matrix2D m, ref Color color, float x, float y, float width, float height, float u1, float v1, float u2, float v2, float u3, float v3, float u4, float v4)
        {
            return Quad(index, m, ref color, x, y, 0, x + width, y, 0, x + width, y + height, 0, x, y + height, 0, u1, v1, u2, v2, u3, v3, u4, v4);
        }

        /// <summary>
        /// The quad's corners are already in world space (Quad.UpdateCache).
        /// </summary>
        public int Quad(int index, ref Quad quad, ref Color color)
        {
            var t = quad.Texture;
            Set(index, quad.X1, quad.Y1, 0, ref color, t.x1, t.y1);
            Set(index + 1, quad.X2, quad.Y2, 0, ref color, t.x2, t.y2);
            Set(index + 2, quad.X3, quad.Y3, 0, ref color, t.x3, t.y3);
            Set(index + 3, quad.X4, quad.Y4, 0, ref color, t.x4, t.y4);
            return 1;
        }

        /// <summary>
        /// Writes as many of the count quads from offset as fit behind index and returns how many.
        /// </summary>
        public int Quad(int index, ref Color color, Quad[] quads, int offset, int count)
        {
            int n = Math.Min(count, (Vertices.Length - index) / 4);
            for (int i = 0; i < n; i++)
                Quad(index + i * 4, ref quads[offset + i], ref color);
            return n;
        }

        /// <summary>
        /// vertices holds x, y, u, v for each of the count vertices; returns count.
        /// </summary>
        public int Triangle(int index, Matrix2D m, float[] vertices, int count, ref Color color)
        {
            for (int i = 0; i < count; i++)
            {
                float x = vertices[i * 4], y = vertices[i * 4 + 1];
                Set(index + i, x * m.m00 + y * m.m01 + m.m02, x * m.m10 + y * m.m11 + m.m12, 0, ref color, vertices[i * 4 + 2], vertices[i * 4 + 3]);
            }
            return count;
        }
    }
}
