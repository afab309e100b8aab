namespace Velleza
{
    /// <summary>
    /// Packs rectangles into one Pixmap in shelves: left to right, then a new shelf below the
    /// tallest rectangle of the last one. Rectangles keep padding pixels between them.
    /// </summary>
    public class DynamicTextureAtlas
    {
        public readonly Pixmap pixmap;
        private readonly int _padding;
        private int _x, _y, _shelfHeight;

        public DynamicTextureAtlas(int width, int height, int padding)
        {
            pixmap = new Pixmap(width, height);
            _padding = padding;
        }

        /// <summary>
        /// Returns the top-left {x, y} of a free width x height block, or null when it no longer
        /// fits.
        /// </summary>
        public int[] allocate(int width, int height)
        {
            if (_x + width > pixmap.Width)
            {
                _x = 0;
                _y += _shelfHeight + _padding;
                _shelfHeight = 0;
            }
            if (width > pixmap.Width || _y + height > pixmap.Height)
                return null;
            var xy = new[] { _x, _y };
            _x += width + _padding;
            if (height > _shelfHeight)
                _shelfHeight = height;
            return xy;
        }

        /// <summary>
        /// Frees every block and erases the pixels.
        /// </summary>
        public void clear()
        {
            _x = _y = _shelfHeight = 0;
            System.Array.Clear(pixmap.Pixels);
            pixmap.MarkDirty(0, 0, pixmap.Width, pixmap.Height);
        }
    }
}
