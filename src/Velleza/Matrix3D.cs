namespace Velleza
{
    /// <summary>
    /// 4x4 matrix for Render2D's projection, camera, model and colour matrices, stored
    /// column-major in Raw as GL expects it.
    /// </summary>
    public class Matrix3D
    {
        public readonly float[] Raw = new float[16];

        public Matrix3D()
        {
            identity();
        }

        /// <summary>
        /// Values in reading order, row by row.
        /// </summary>
        public Matrix3D(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            Raw[0] = m00; Raw[4] = m01; Raw[8] = m02; Raw[12] = m03;
            Raw[1] = m10; Raw[5] = m11; Raw[9] = m12; Raw[13] = m13;
            Raw[2] = m20; Raw[6] = m21; Raw[10] = m22; Raw[14] = m23;
            Raw[3] = m30; Raw[7] = m31; Raw[11] = m32; Raw[15] = m33;
        }

        public void identity()
        {
            for (int i = 0; i < 16; i++)
                Raw[i] = i % 5 == 0 ? 1 : 0;
        }

        /// <summary>
        /// The 2D affine matrix becomes x' = m00 x + m01 y + m02, y' = m10 x + m11 y + m12, z kept.
        /// </summary>
        public void copyFrom2D(Matrix2D m)
        {
            identity();
            Raw[0] = m.m00; Raw[4] = m.m01; Raw[12] = m.m02;
            Raw[1] = m.m10; Raw[5] = m.m11; Raw[13] = m.m12;
        }

        /// <summary>
        /// result = a * b; result may be a or b.
        /// </summary>
        public static void multiply(Matrix3D a, Matrix3D b, Matrix3D result)
        {
            Mat4x4.Multiply(a.Raw, b.Raw, result.Raw);
        }
    }
}
