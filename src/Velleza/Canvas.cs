using System.Collections.Generic;

namespace Velleza
{
    /// <summary>
    /// A list of textures a sprite draws at its origin, one over the other (Sprite2D.Canvas).
    /// </summary>
    public class Canvas
    {
        private readonly List<(Texture2D texture, uint color)> _quads = new List<(Texture2D, uint)>();

        public static Canvas Alloc()
        {
            return new Canvas();
        }

        public void Clear()
        {
            _quads.Clear();
        }

        /// <summary>
        /// Adds the texture at its own draw size, tinted by color (0xRRGGBB).
        /// </summary>
        public void DrawQuad(Texture2D texture, uint color)
        {
            _quads.Add((texture, color));
        }

        /// <summary>
        /// Draws the list with the current model matrix and global alpha.
        /// </summary>
        public void Draw(int blendMode)
        {
            Render2D.setBlendMode(blendMode);
            foreach (var q in _quads)
            {
                Render2D.beginQuad(q.texture.handle, q.color, 1);
                Render2D.drawTexture2D(q.texture, 0, 0);
            }
        }
    }
}
