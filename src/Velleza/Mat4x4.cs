using System;

namespace Velleza
{
    /// <summary>
    /// 4x4 matrix for Graphics, stored column-major in Raw as GL expects it; Version grows on
    /// every change so cached transforms can tell.
    /// </summary>
    public class Mat4x4
    {
        public static readonly Mat4x4 ID = new Mat4x4();

        /// <summary>
        /// Scratch matrix; callers must not keep it across calls.
        /// </summary>
        public static readonly Mat4x4 Temp = new Mat4x4();

        public readonly float[] Raw = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public int Version;

        /// <summary>
        /// result = a * b, all column-major; result may be a or b.
        /// </summary>
        public static void Multiply(float[] a, float[] b, float[] result)
        {
            Span<float> r = stackalloc float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    r[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1] + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
            r.CopyTo(result);
        }

        /// <summary>
        /// Translate(x, y, z) * Rotate(Z, Y, X in degrees) * Scale * Translate(-pivot). Sines and
        /// cosines are taken in double, so quarter turns give exact whole-pixel results.
        /// </summary>
        public void Compose(float x, float y, float z, float scaleX, float scaleY, float scaleZ, float rotX, float rotY, float rotZ, float pivotX, float pivotY, float pivotZ)
        {
            double a = rotX * Math.PI / 180, b = rotY * Math.PI / 180, c = rotZ * Math.PI / 180;
            double ca = Math.Cos(a), sa = Math.Sin(a), cb = Math.Cos(b), sb = Math.Sin(b), cc = Math.Cos(c), sc = Math.Sin(c);
            var m = Raw;
            m[0] = (float)(cb * cc * scaleX); m[1] = (float)(cb * sc * scaleX); m[2] = (float)(-sb * scaleX); m[3] = 0;
            m[4] = (float)((sa * sb * cc - ca * sc) * scaleY); m[5] = (float)((sa * sb * sc + ca * cc) * scaleY); m[6] = (float)(sa * cb * scaleY); m[7] = 0;
            m[8] = (float)((ca * sb * cc + sa * sc) * scaleZ); m[9] = (float)((ca * sb * sc - sa * cc) * scaleZ); m[10] = (float)(ca * cb * scaleZ); m[11] = 0;
            m[12] = x - (m[0] * pivotX + m[4] * pivotY + m[8] * pivotZ);
            m[13] = y - (m[1] * pivotX + m[5] * pivotY + m[9] * pivotZ);
            m[14] = z - (m[2] * pivotX + m[6] * pivotY + m[10] * pivotZ);
            m[15] = 1;
            Version++;
        }

        public Vec3 Transform(Vec3 p)
        {
            var m = Raw;
            return new Vec3(m[0] * p.X + m[4] * p.Y + m[8] * p.Z + m[12], m[1] * p.X + m[5] * p.Y + m[9] * p.Z + m[13], m[2] * p.X + m[6] * p.Y + m[10] * p.Z + m[14]);
        }

        public void Transform(Vec3 p, ref Vec3 result)
        {
            result = Transform(p);
        }

        /// <summary>
        /// Maps a transformed point back, treating the matrix as affine (last row 0, 0, 0, 1).
        /// </summary>
        public Vec3 InverseTransform(Vec3 p)
        {
            var m = Raw;
            float x = p.X - m[12], y = p.Y - m[13], z = p.Z - m[14];
            // Inverse of the 3x3 part by cofactors.
            float c00 = m[5] * m[10] - m[9] * m[6], c01 = m[8] * m[6] - m[4] * m[10], c02 = m[4] * m[9] - m[8] * m[5];
            float c10 = m[9] * m[2] - m[1] * m[10], c11 = m[0] * m[10] - m[8] * m[2], c12 = m[8] * m[1] - m[0] * m[9];
            float c20 = m[1] * m[6] - m[5] * m[2], c21 = m[4] * m[2] - m[0] * m[6], c22 = m[0] * m[5] - m[4] * m[1];
            float det = m[0] * c00 + m[1] * c01 + m[2] * c02;
            return new Vec3((c00 * x + c01 * y + c02 * z) / det, (c10 * x + c11 * y + c12 * z) / det, (c20 * x + c21 * y + c22 * z) / det);
        }
    }
}
