namespace Velleza
{
    /// <summary>
    /// Orthographic camera for Graphics: Size in pixels, X and Y the point at the centre of the
    /// view.
    /// </summary>
    public class Camera
    {
        public Mat4x4 ProjectionMatrix = new Mat4x4();
        public Vec2 Size;
        public float X;
        public float Y;

        /// <summary>
        /// Maps pixel (0, 0) to the first texture row, so the target reads upright as a texture.
        /// </summary>
        public void SetupForFrameBuffer(Texture texture)
        {
            Size = new Vec2(texture.Width, texture.Height);
            X = texture.Width / 2f;
            Y = texture.Height / 2f;
            var m = ProjectionMatrix.Raw;
            m[0] = 2f / texture.Width;
            m[5] = 2f / texture.Height;
            m[12] = m[13] = -1;
            ProjectionMatrix.Version++;
        }
    }
}
