/*
 * Draws an image as a nine-slice grid: the middle row and column of the texture's parts are
 * stretched so the corners keep their size when the image is resized. InvalidateContent drives the
 * work, reloading the parts when the grid string or the texture changes and laying the quads out
 * again when the size differs from the last layout. Draw then renders those quads and refreshes
 * their vertex caches only when the model matrix version changes.
 */
using System;

namespace Velleza
{
	internal class Image9 : Image
	{
		private string _scale9Grid;
		public string Scale9Grid
		{
			set
			{
				if (value != _scale9Grid)
				{
					_scale9Grid = value;
					_partDirty = true;
					// Zeroing the remembered size makes InvalidateContent run resize after the
					// parts are rebuilt.
					_myWidth = _myHeight = 0;
					MarkContentInvalid();
				}
			}
		}
		public override void Dispose()
		{
			base.Dispose();
			_info = null;
			QuadCache.Release(_quads);
			_quads = null;
		}
		private bool _partDirty;
		float _myWidth, _myHeight;
		private Scale9Info _info;
		Texture2D _oldTexture;

		private void updateParts()
		{
			// With no grid set, the current texture's own scale9 value is used.
			string grid = _scale9Grid ?? texture?.scale9;
			if (grid != null && texture != null)
			{
				_info = texture.GetScale9(grid);
				_partDirty = false;
			}
			else
			{
				// _partDirty stays set here, so every invalidation tries again until both a grid
				// and a texture exist.
				_info = null;
				_quadCount = 0;
			}
			_myWidth = _myHeight = 0;
			_oldTexture = texture;
		}

		private Quad[] _quads;
		private int _quadCount;

		private void resize()
		{
			if (_info == null)
			{
				return;
			}

			Rectangle2D grid = _info.Grid;
			Texture2D[] parts = _info.Parts;
			int w, h, dy, dx, ex;
			// rgt and bot are the right and bottom margins; for a texture 30 wide with a grid at x
			// 10 and width 10, rgt is 10, and an image 100 wide gets a middle column gw of 100 -
			// (10 + 10) = 80.
			var rgt = Math.Max(0, texture.width - (grid.x + grid.width));
			var bot = Math.Max(0, texture.height - (grid.y + grid.height));
			int gw = (int)(Width - (grid.x + rgt));
			int gh = (int)(Height - (grid.y + bot));
			if (_quads == null)
			{
				// The nine quads come from QuadCache and are handed back in Dispose.
				_quads = QuadCache.Get(9);
			}

			dx = 0;
			_quadCount = 0;
			for (var col = 0; col < 3; col++)
			{
				dy = 0;
				ex = dx;
				for (var row = 0; row < 3; row++)
				{
					// Parts are stored row by row, but they are laid out here column by column.
					int index = row * 3 + col;
					Texture2D t = parts[index];
					if (t != null)
					{
						w = (col == 1) ? gw : (int)t.drawWidth;
						h = (row == 1) ? gh : (int)t.drawHeight;
						_quads[_quadCount].SetTexture(t);
						_quads[_quadCount].SetSize(dx, dy, w, h);
						_quadCount++;

						// ex keeps the widest right edge in this column so the next column starts
						// after it; a null part adds no quad and takes no space.
						ex = Mathf.Max(ex, dx + w);
						dy += h;
					}
				}
				dx = ex;
			}
			_myWidth = _Width;
			_myHeight = _Height;
			_matrixVersion = -1;
		}

		private int _matrixVersion;

		public override void InvalidateContent()
		{
			base.InvalidateContent();
			if (_oldTexture != texture)
			{
				_partDirty = true;
			}
			if (_partDirty)
			{
				updateParts();
			}
			if (_myWidth != _Width || _myHeight != _Height)
			{
				resize();
			}
		}
		public override void Draw()
		{
			if (texture != null && _quadCount > 0)
			{
				Matrix2D m2d = Render2D.getModelMatrix();
				if (m2d.CacheVersion != _matrixVersion)
				{
					for (var i = 0; i < _quadCount; i++)
					{
						_quads[i].UpdateCache(m2d);
					}
					_matrixVersion = m2d.CacheVersion;
				}
				Render2D.setBlendMode(BlendMode);
				Render2D.beginQuad(texture.handle, Color, 1, 0);
				Render2D.DrawQuads(_quads, _quadCount);
			}
		}
	}
}
