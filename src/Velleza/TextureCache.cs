/*
 * Packs textures into equal cells of one framebuffer and hands back each cell's sub-texture. All
 * registrations of the same key share one cell through a reference count. The size constructor
 * carves the framebuffer into a free list. Register takes a free cell, draws the texture into it
 * with RenderCell and maps the key to it. Unregister frees the cell once its count reaches zero. A
 * cache built with a parent owns no cells and forwards each key, with its prefix added, to that
 * parent.
 */
using System.Collections.Generic;

namespace Velleza
{
	public class TextureCache
	{
		/// <summary>
		/// One slot: its pixel origin in the framebuffer, its sub-texture, the number of live
		/// registrations, and the next link in the free list.
		/// </summary>
		public class CacheCell
		{
			public int RefCount;
			public int X;
			public int Y;
			public Texture2D Texture;
			public CacheCell Next;
		}

		public FrameBufferTexture _fb;
		private Texture2D _fbTex;
		/// <summary>
		/// Register replaces any cache already under the same name; Get returns null for a null or
		/// unknown name.
		/// </summary>
		internal static Dictionary<string, TextureCache> _Registry = new Dictionary<string, TextureCache>();

		public static void Register(string name, TextureCache cache)
		{
			_Registry[name] = cache;
		}

		public static TextureCache Get(string name)
		{
			if(name == null)
				return null;

			TextureCache c;
			_Registry.TryGetValue(name, out c);
			return c;
		}

		public int ItemWidth;
		public int ItemHeight;

		/// <summary>
		/// Only whole cells are carved. A 1024x1024 buffer with 100x100 items gives 10x10 = 100
		/// cells and leaves a 24-pixel strip unused on the right and at the bottom. Cells are
		/// prepended, so the last one carved (bottom-right) is handed out first.
		/// </summary>
		public TextureCache(int width, int height, int itemWidth, int itemHeight)
		{
			_fb = new FrameBufferTexture(width, height);
			Texture2D.SetUnCollectible(_fb);
			_fbTex = Texture2D.fromTexture(_fb);

			ItemWidth = itemWidth;
			ItemHeight = itemHeight;

            for(int y = 0; y + itemHeight <= height; y += itemHeight)
            {
                for (int x = 0; x + itemWidth <= width; x += itemWidth)
                {
                    CacheCell c = new CacheCell
                    {
                        X = x,
                        Y = y,
                        Texture = Texture2D.fromTexture2D(_fbTex, x, y, itemWidth, itemHeight),
                        Next = _freeCells
                    };
                    _freeCells = c;
                }
            }

			_cells = new Dictionary<string, CacheCell>();
		}

		Dictionary<string, CacheCell> _cells;
		CacheCell _freeCells;

		TextureCache _parent;
		string _subPrefix;

		/// <summary>
		/// This form has no cells of its own, so its Register and Unregister always forward; with
		/// prefix "ui/", key "icon" becomes "ui/icon".
		/// </summary>
		public TextureCache(TextureCache parent, string prefix = "")
		{
			_parent = parent;
			_subPrefix = prefix;
		}

		/// <summary>
		/// A null texture returns null. A known key returns its cell without redrawing. When no
		/// cell is free, the original texture comes back uncached and uncounted, so a later
		/// Unregister of that key finds nothing.
		/// </summary>
		public Texture2D Register(string key, Texture2D texture)
		{
			if (_parent != null)
				return _parent.Register(_subPrefix + key, texture);

			if (texture == null)
				return null;

			CacheCell cell;

			if (!_cells.TryGetValue(key, out cell))
			{
				if (_freeCells == null)
					return texture;

				cell = _freeCells;
				_freeCells = _freeCells.Next;

				// Render state is saved and forced to identity, full alpha and no blending so
				// the cell gets the raw pixels; the matrix, alpha, blend factors and render target
				// are put back afterwards so the caller's drawing is unaffected.
				Matrix2D m = Render2D.getModelMatrix();
				Render2D.setModelMatrix(Matrix2D.IDENTITY, true);
				FrameBufferTexture target = Render2D.CurrentTarget;
				Render2D.setRenderTarget(_fb);
				float alpha = Render2D.getGlobalAlpha();
				Render2D.setGlobalAlpha(1);
				int src = Render2D.CurrentBlendSrc, dst = Render2D.CurrentBlendDst;
				Render2D.setBlendMode(-1); // Off

				// Only this cell is cleared, because a reused cell still holds the pixels of its
				// previous texture.
				Render2D.ClearRect(cell.X, cell.Y, ItemWidth, ItemHeight);
				RenderCell(cell, texture, key);
				Render2D.setRenderTarget(target);

				Render2D.setModelMatrix(m, true);
				Render2D.setGlobalAlpha(alpha);
				Render2D.setBlendModeExtended(src, dst);

				_cells[key] = cell;
			}

			// The count also grows on the first registration, so each Register needs a matching
			// Unregister to free the cell.
			cell.RefCount++;
			return cell.Texture;
		}

		/// <summary>
		/// The cell goes back on the free list when its count drops to zero or below; unknown keys
		/// are ignored.
		/// </summary>
		public void Unregister(string key)
		{
			if (_parent != null)
			{
				_parent.Unregister(_subPrefix + key);
				return;
			}

			CacheCell cell;
			if (_cells.TryGetValue(key, out cell))
				if (--cell.RefCount <= 0)
				{
					_cells.Remove(key);
					
					cell.Next = _freeCells;
					_freeCells = cell;
				}
		}

		/// <summary>
		/// Overridable hook. It draws the texture's drawn area at the cell origin, offset by drawX
		/// and drawY, at a fixed scale of 1.
		/// </summary>
		public virtual void RenderCell(CacheCell cell, Texture2D texture, string key)
		{
			Render2D.beginQuad(texture.handle, 0xffffff, 1, 0);
			float scale = 1;
			Render2D.drawTexture(cell.X + texture.drawX * scale, cell.Y + texture.drawY * scale, texture.drawWidth * scale, texture.drawHeight * scale, texture.x1, texture.y1, texture.x2, texture.y2, texture.x3, texture.y3, texture.x4, texture.y4);
		}
	}
}
