using System;

namespace Velleza
{
    /// <summary>
    /// Perspective camera for Render2D: placed at (x, y, z) looking at the target, with a full
    /// vertical field of view of fov degrees. YUp -1 gives a y-down world, so with z =
    /// -height / (2 tan(fov / 2)) the plane z = 0 spans one unit per pixel, top-left at (0, 0).
    /// </summary>
    public class Camera3D
    {
        /// <summary>
        /// Size of the target for the aspect ratio; null means the screen.
        /// </summary>
        public Rectangle2D viewport;
        public float x, y, z;
        public float fov;
        public int far;
        public int YUp;

        private float _targetX, _targetY, _targetZ;
        private Matrix3D _combined = new Matrix3D();
        private Matrix3D _view = new Matrix3D();

        public void setTarget(float x, float y, float z)
        {
            _targetX = x;
            _targetY = y;
            _targetZ = z;
        }

        /// <summary>
        /// Projection times view, rebuilt on each call into the same matrix.
        /// </summary>
        public Matrix3D getCombinedMatrix()
        {
            // Forward f, side s = f x up, true up u = s x f, as a GL look-at.
            float fx = _targetX - x, fy = _targetY - y, fz = _targetZ - z;
            float len = MathF.Sqrt(fx * fx + fy * fy + fz * fz);
            fx /= len; fy /= len; fz /= len;
            float sx = -fz * YUp, sy = 0, sz = fx * YUp;
            len = MathF.Sqrt(sx * sx + sz * sz);
            sx /= len; sz /= len;
            float ux = sy * fz - sz * fy, uy = sz * fx - sx * fz, uz = sx * fy - sy * fx;
            var v = _view.Raw;
            v[0] = sx; v[4] = sy; v[8] = sz; v[12] = -(sx * x + sy * y + sz * z);
            v[1] = ux; v[5] = uy; v[9] = uz; v[13] = -(ux * x + uy * y + uz * z);
            v[2] = -fx; v[6] = -fy; v[10] = -fz; v[14] = fx * x + fy * y + fz * z;
            v[3] = v[7] = v[11] = 0; v[15] = 1;

            float width = viewport != null ? viewport.width : Device.screenWidth;
            float height = viewport != null ? viewport.height : Device.screenHeight;
            float f = 1 / MathF.Tan(fov * MathF.PI / 360);
            float near = 1;
            var p = _combined.Raw;
            Array.Clear(p);
            p[0] = f * height / width;
            p[5] = f;
            p[10] = (far + near) / (near - far);
            p[11] = -1;
            p[14] = 2 * far * near / (near - far);
            Matrix3D.multiply(_combined, _view, _combined);
            return _combined;
        }
    }
}
