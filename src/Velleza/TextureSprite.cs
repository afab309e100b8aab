/*
 * Draws a single textured quad for a Sprite2D whose image is set either from a path or from a
 * texture. Changing either one rebuilds the quad's texture and size and forces Draw to refresh the
 * quad's transformed cache, which otherwise updates only when the model matrix's CacheVersion
 * changes.
 */
using System.Collections.Generic;

namespace Velleza
{
	public class TextureSprite : Sprite2D
	{
		int renderFlags;
		const int SMOOTHING_BIT = 1;
		const int REPEATX_BIT = 2;
		const int REPEATY_BIT = 4;

		/// <summary>
		/// The smoothing bit is inverted: when it is set, smoothing is off, so the default flags of
		/// 0 draw smoothed.
		/// </summary>
		public bool Smoothing { get { return (renderFlags & SMOOTHING_BIT) == 0; } set { if (value) renderFlags &= ~SMOOTHING_BIT; else renderFlags |= SMOOTHING_BIT;} }
		public bool RepeatX { get { return (renderFlags & REPEATX_BIT) != 0; } set { if (value) renderFlags |= REPEATX_BIT; else renderFlags &= ~REPEATX_BIT;} }
		public bool RepeatY { get { return (renderFlags & REPEATY_BIT) != 0; } set { if (value) renderFlags |= REPEATY_BIT; else renderFlags &= ~REPEATY_BIT;} }

		internal string _src;
		internal Texture2D _texture;

		/// <summary>
		/// Setting Src loads through Texture2D.get, and Texture's setter then sets _src to null;
		/// _src is written afterwards so it ends up holding the new value.
		/// </summary>
		public string Src { get { return _src; } set { if (value != _src){ Texture = Texture2D.get(value); _src = value; _BuildQuad(); } } }
		public Texture2D Texture { get { return _texture; } set { if (value != _texture){ _src = null; _texture = value; _BuildQuad(); } } }

		Quad _quad;

		void _BuildQuad()
		{
			if (_texture != null)
			{
				_quad.SetTexture(_texture);
                _quad.SetSize(_texture.drawX, _texture.drawY, _texture.drawWidth, _texture.drawHeight);
			}

			setFlags(LOCAL_DIRTY | WORLD_DIRTY);
			_matrixVersion = -1; // force update of quad cache
		}

		int _matrixVersion = -1;

		public override void Draw()
		{
			if (_texture != null)
			{
				Render2D.setBlendMode(BlendMode);
				// renderFlags goes straight to the renderer, carrying the smoothing and repeat
				// bits.
				Render2D.beginQuad(_texture.handle, Color, 1f, renderFlags);

				var mm = Render2D.getModelMatrix();
				if (_matrixVersion != mm.CacheVersion)
				{
					_quad.UpdateCache(mm);
					_matrixVersion = mm.CacheVersion;
				}

				Render2D.DrawQuad(ref _quad);
			}
		}

		/// <summary>
		/// Natural size is the texture's full width and height, or 0 without a texture.
		/// </summary>
		public override float GetNaturalWidth()
		{
			return _texture!=null ? _texture.width : 0;
		}

		public override float GetNaturalHeight()
		{
			return _texture != null ? _texture.height : 0;
		}

		/// <summary>
		/// Adds this sprite's texture, then lets the base class add its own.
		/// </summary>
		public override void MarkTextures(HashSet<Texture2D> set)
		{
			if (_texture != null)
				set.Add(_texture);

			base.MarkTextures(set);
		}
	}
}
