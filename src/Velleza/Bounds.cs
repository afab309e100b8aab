namespace Velleza {
    /// <summary>
    /// Axis-aligned box grown point by point; X1, Y1 are the minimum corner and X2, Y2 the maximum.
    /// </summary>
    public class Bounds {
        public double X1, Y1, X2, Y2;
        public void SetFullScreen() {
            X1 = Y1 = 0.0;
            X2 = Device.screenWidth;
            Y2 = Device.screenHeight;
        }
        public void Full() { X1 = Y1 = double.MaxValue; X2 = Y2 = double.MinValue; }
        /// <summary>
        /// Sets the minimum to the largest double and the maximum to the smallest, so any added
        /// point lowers the one and raises the other.
        /// </summary>
        public void Empty() { X1 = Y1 = double.MaxValue; X2 = Y2 = double.MinValue; }
        public void Add(ref Vec3 p) {
            if (p.X < X1) X1 = p.X;
            if (p.X > X2) X2 = p.X;
            if (p.Y < Y1) Y1 = p.Y;
            if (p.Y > Y2) Y2 = p.Y;
        }
        public void Add(Graphics.Quad q) { Add(ref q.WP1); Add(ref q.WP2); Add(ref q.WP3); Add(ref q.WP4); }
        public double Width { get => X2 - X1; }
        public double Height { get => Y2 - Y1; }
        public void Move(float x, float y) { X1 += x; X2 += x; Y1 += y; Y2 += y; }
        public bool Intersects(Rectangle2D r, float dx = 0.0f, float dy = 0.0f) {
            // Edges that only touch count as intersecting; dx and dy shift the box without
            // changing it.
            return !(X2 + dx < r.x) && !(X1 + dx > r.right) && !(Y2 + dy < r.y) && !(Y1 + dy > r.bottom);
        }
    }
}
