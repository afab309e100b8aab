namespace Velleza
{
    /// <summary>
    /// A textured rectangle kept by value in its sprite: SetSize gives the local rectangle,
    /// UpdateCache turns it into world corners (clockwise from top-left) for VertexBuffer2D.
    /// </summary>
    public struct Quad
    {
        internal Texture2D Texture;
        private float _x, _y, _width, _height;
        internal float X1, Y1, X2, Y2, X3, Y3, X4, Y4;

        public void SetTexture(Texture2D texture)
        {
            Texture = texture;
        }

        public void SetSize(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public void UpdateCache(Matrix2D m)
        {
            float r = _x + _width, b = _y + _height;
            X1 = _x * m.m00 + _y * m.m01 + m.m02;
            Y1 = _x * m.m10 + _y * m.m11 + m.m12;
            X2 = r * m.m00 + _y * m.m01 + m.m02;
            Y2 = r * m.m10 + _y * m.m11 + m.m12;
            X3 = r * m.m00 + b * m.m01 + m.m02;
            Y3 = r * m.m10 + b * m.m11 + m.m12;
            X4 = _x * m.m00 + b * m.m01 + m.m02;
            Y4 = _x * m.m10 + b * m.m11 + m.m12;
        }
    }
}
