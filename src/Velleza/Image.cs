/*
 * Displays a texture as one quad, loaded either at once from a local path or asynchronously over
 * HTTP through a static cache of downloaded bytes and textures that all instances share. Setting
 * Src clears the current textures and starts loading; RebuildContent then crops the loaded
 * texture, passes it through a named TextureCache and sizes the quad; Draw renders that quad and
 * recomputes its vertex cache only when the model matrix version changes. Render options are bits
 * in renderFlags, which Draw hands to the renderer. A companion behaviour turns off stage
 * background clearing once its parent image has content and is fully opaque.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velleza
{
	public class Image : UISprite
	{	
		public string CacheName;
		/// <summary>
		/// One entry per remote path, shared by every Image that requests it; Bytes holds the
		/// downloaded data, Texture the texture built from it, and OnComplete the callbacks of
		/// callers that arrived while a download was running.
		/// </summary>
		private class RemoteImageCacheItem
		{
			public string Path;
			public byte[] Bytes;
			public Texture Texture;
			public Action<RemoteImageCacheItem> OnComplete;
			public bool Loading;
			/// <summary>
			/// Builds a new texture from Bytes and calls the handler once Load reports back,
			/// passing this entry rather than the texture.
			/// </summary>
			public void CreateTexture(Action<RemoteImageCacheItem> handler)
			{
				Texture = new BytesTexture();
				Texture.Load(Bytes, (Texture tex) => {
					handler?.Invoke(this);
				});
			}
		}
		
		/// <summary>
		/// Kept in most-recently-requested order, because each lookup moves its entry to index 0;
		/// the list also serves as the lock object for every change to its entries.
		/// </summary>
		private static List<RemoteImageCacheItem> CachedImages = new List<RemoteImageCacheItem>();
		private static void LoadRemoteTexture(string path, Action<RemoteImageCacheItem> onComplete)
		{
			lock (CachedImages) {
				RemoteImageCacheItem found = CachedImages.FirstOrDefault((x) => x.Path == path);
				if (found == null) {
					found = new RemoteImageCacheItem()
					{
						Path = path
					};
				} else {
					CachedImages.Remove(found);
				}
				CachedImages.Insert(0, found);
				
				// Checked in order: a running download only queues the callback; a built texture
				// answers at once, still inside the lock; bytes without a texture build one for
				// this caller; otherwise a new request starts.
				if (found.Loading)
				{
					found.OnComplete += onComplete;
				}
				else if (found.Texture != null)
				{
					onComplete(found);
				}
				else if (found.Bytes != null)
				{
					found.CreateTexture(onComplete);
				}
				else
				{
					found.Loading = true;
					found.OnComplete += onComplete;
					// Loading and OnComplete are set before starting the request; the callback takes
					// the lock too and keeps Loading until the texture is built.
					net.Http.load<byte[]>(path, response => {
						lock (CachedImages) {
							found.Bytes = response;
							// A null response leaves Bytes null, so a later request for this path
							// downloads again; waiting callers still receive the entry, with a
							// null Texture.
							if (response != null) {
								found.CreateTexture((tex) => {
									found.Loading = false;
									var waiting = found.OnComplete;
									// Cleared before invoking so each waiting caller is notified
									// exactly once.
									found.OnComplete = null;
									waiting?.Invoke(found);
								});
							} else {
								found.Loading = false;
								var waiting = found.OnComplete;
								found.OnComplete = null;
								waiting?.Invoke(found);
							}
						}
					});
				}
			}
		}

		public Texture2D texture;
		public bool Smoothing
		{
			get
			{
				// The bit is inverted: set means smoothing is off, so the default renderFlags of 0
				// draws smoothed.
				return (renderFlags & SMOOTHING_BIT) == 0;
			}
			set
			{
				if (value)
				{
					renderFlags &= ~SMOOTHING_BIT;
				}
				else
				{
					renderFlags |= SMOOTHING_BIT;
				}
			}
		}

		public bool RepeatX
		{
			get
			{
				return (renderFlags & REPEATX_BIT) != 0;
			}
			set
			{
				if (value)
				{
					renderFlags |= REPEATX_BIT;
				}
				else
				{
					renderFlags &= ~REPEATX_BIT;
				}
			}
		}

		public bool RepeatY
		{
			get
			{
				return (renderFlags & REPEATY_BIT) != 0;
			}
			set
			{
				if (value)
				{
					renderFlags |= REPEATY_BIT;
				}
				else
				{
					renderFlags &= ~REPEATY_BIT;
				}
			}
		}

		private int renderFlags;
		private const int SMOOTHING_BIT = 1;
		private const int REPEATX_BIT = 2;
		private const int REPEATY_BIT = 4;
		private Quad _quad;
		private int _matrixVersion;

		public Image()
		{
			Width = Height = 0;
			cropRectArray = null;
			renderFlags = 0;
		}

		public System.Action<Sprite2D> OnComplete;
		public bool RemoteImageLoaded { get; internal set; }

		public string CropRect
		{
			set
			{
				// A null or empty value removes the crop and also resets Width and Height to 0, so
				// the size follows the texture again.
				if (value == null || value == "")
				{
					Width = Height = 0;
					cropRectArray = null;
				}
				else
				{
					// Expects four comma-separated integers, passed in this order to
					// Texture2D.fromTexture2D; "0,0,32,16" fills cropRectArray with 0, 0, 32, 16.
					// Parts past the fourth are ignored, and fewer than four clear the crop like
					// an empty value.
					string[] rect = value.Split(",");
					if (rect.Length >= 4)
					{
						if (cropRectArray == null) 
						{
							cropRectArray = new int[4];
						}
						for (int index = 0; index < 4; index ++)
						{
							cropRectArray[index] = rect[index].ToInt();
						}
					}
					else
					{
						Width = Height = 0;
						cropRectArray = null;
					}
				}
				_cropDirty = true;
				MarkContentInvalid();
			}
		}

		private int[] cropRectArray;
		internal Texture2D calculatedTexture;
		internal bool _cropDirty;

		private bool _cacheDirty;
		internal string _Src;

		public string Src
		{
			get
			{
				return _Src;
			}
			set
			{
				if (value != _Src)
				{
					// Unregistering has to use the old _Src, so it runs before the field is
					// replaced.
					UnregisterCache();
					_Src = value;
					updateSrc();
				}
			}
		}

		/// <summary>
		/// Returns an MD5 of the cached downloaded bytes for this path, or an empty string when the
		/// path is not cached or has no bytes.
		/// </summary>
		public static string RemoteImageByteHash(string src)
		{
			RemoteImageCacheItem cachedItem = CachedImages.FirstOrDefault((x) => x.Path == src);
			if (cachedItem == null || cachedItem.Bytes == null || cachedItem.Bytes.Length == 0)
			{
				return "";
			}
			var md5 = new Velleza.util.Crypto.MD5(cachedItem.Bytes);
			return md5.getMD5();
		}
		internal virtual void updateSrc()
		{
			texture = calculatedTexture = null;
			RemoteImageLoaded = false;
			if (_Src != null && (_Src.StartsWith("//") || _Src.StartsWith("http://") || _Src.StartsWith("https://")) == true)
			{
				LoadRemoteTexture(_Src, (RemoteImageCacheItem cached) => {
					// Results for an earlier Src are dropped, because Src can change before a
					// download ends. This callback can also run synchronously inside
					// LoadRemoteTexture when the texture is already cached.
					if (cached != null && cached.Path == _Src) {
						if (cached.Texture != null) {
							texture = Texture2D.fromTexture(cached.Texture);
						} else {
							texture = null;
						}
						setFlags(LOCAL_DIRTY | WORLD_DIRTY);
						MarkContentInvalid();
						RemoteImageLoaded = true;
						// A failed download still counts as loaded, with texture null, and
						// OnComplete is deferred through InvokeLater instead of being called from
						// inside the cache lock.
						Stage2D.I.InvokeLater(() => OnComplete?.Invoke(this));
					}
				});
			} else {
				texture = _Src != null ? Texture2D.get(_Src) : null;
				setFlags(LOCAL_DIRTY | WORLD_DIRTY);
				MarkContentInvalid();
			}
			_cropDirty = true;
		}

		public override void RebuildContent()
		{
			calculatedTexture = texture;
			if (calculatedTexture != null)
			{
				// Every rebuild crops again, since calculatedTexture starts from the whole texture.
				if (cropRectArray != null)
				{
					calculatedTexture = Texture2D.fromTexture2D(texture, cropRectArray[0], cropRectArray[1], cropRectArray[2], cropRectArray[3]);
					_cropDirty = false;
				}
				// Runs after cropping, so the cache receives the cropped texture and may hand back
				// a different instance to draw.
				RegisterCache();
				_quad.SetTexture(calculatedTexture);
				// A positive Width or Height overrides the texture's draw size; 0 keeps the
				// texture's own size.
				_quad.SetSize(calculatedTexture.drawX, calculatedTexture.drawY, Width > 0 ? Width : calculatedTexture.drawWidth, Height > 0 ? Height : calculatedTexture.drawHeight);
			}
			setFlags(LOCAL_DIRTY | WORLD_DIRTY);
			// Resetting the stored version lets the next Draw refresh the quad's cached vertices
			// after its texture and size have changed.
			_matrixVersion = -1;
			_cacheDirty = true;
		}

		private void RegisterCache()
		{
			if (CacheName != null)
			{
				TextureCache cache = TextureCache.Get(CacheName);
				if (cache != null)
				{
					calculatedTexture = cache.Register(_Src, calculatedTexture);
				}
			}
		}

		private void UnregisterCache()
		{
			if (CacheName != null && _Src != null)
			{
				TextureCache cache = TextureCache.Get(CacheName);
				if (cache != null)
				{
					cache.Unregister(_Src);
				}
			}
		}

		public override void Draw()
		{
			if (calculatedTexture != null)
			{
				Render2D.setBlendMode(BlendMode);
				Render2D.beginQuad(calculatedTexture.handle, Color, 1, renderFlags);
				Matrix2D m2d = Render2D.getModelMatrix();
				if (m2d.CacheVersion != _matrixVersion)
				{
					_quad.UpdateCache(m2d);
					_matrixVersion = m2d.CacheVersion;
				}
				Render2D.DrawQuad(ref _quad);
			}
		}

		public override float GetNaturalWidth()
		{
			// An explicit Width wins; otherwise this is the width of the cropped texture when its
			// handle is valid, and 0 if not.
			return Width > 0 ? Width : (calculatedTexture != null && calculatedTexture.handle.Valid) ? calculatedTexture.width : 0;
		}

		public override float GetNaturalHeight()
		{
			return Height > 0 ? Height : (calculatedTexture != null && calculatedTexture.handle.Valid) ? calculatedTexture.height : 0;
		}

		public override void MarkTextures(HashSet<Texture2D> set)
		{
			if (texture != null)
			{
				// Marks the uncropped source texture, not calculatedTexture.
				set.Add(texture);
			}
			base.MarkTextures(set);
		}

		public override void Dispose()
		{
			UnregisterCache();
			base.Dispose();
		}
	}

	public class BackgroundImageBehaviour : Behaviour
	{
		private Image img;

		public override bool Update(float time)
		{
			// Only a built texture at full world alpha turns clearing off; nothing here turns it
			// back on.
			if (img.calculatedTexture != null && img._worldAlpha >= 1)
			{
				Stage2D.I.ClearBackground = false;
			}
			return true;
		}

		public override void Init()
		{
			base.Init();
			img = Parent as Image;
		}
	}
}
