/*
 * Describes rectangular regions of GPU textures and keeps a static registry of them by id. A
 * region keeps its Texture, its pixel placement (frameX/frameY in the texture, drawX/drawY as the
 * trimmed content's offset inside a width by height frame, drawWidth/drawHeight as the trimmed
 * size, an optional 90 degree rotation) and the normalized corners derived from these. get
 * resolves an id through special names, the registry, loose image files or the atlases listed in
 * atlas.json. fromTexture2D and GetScale9 cut sub-regions out of a region, and GarbageCollect
 * disposes registered textures the stage no longer draws.
 */
namespace Velleza
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class Texture2D
	{
		/// <summary>
		/// Registry from id to region; a lookup of a missing id gives null, which get and unload
		/// rely on.
		/// </summary>
		private static Map<string, Texture2D> map = new Map<string, Texture2D>();

		/// <summary>
		/// Shared scratch rectangles for the cropping methods, so those methods must not run on
		/// several threads at once or nest within each other.
		/// </summary>
		private static Rectangle2D R0 = new Rectangle2D(), R1 = new Rectangle2D(), R2 = new Rectangle2D(), R3 = new Rectangle2D();

		/// <summary>
		/// Parsed atlas.json, loaded on first need. Its "map" object maps a frame id to an index
		/// into its "atlas" list, whose entries give an image path under "i" and a frame-list path
		/// under "j". An empty Dynamic stands for a missing file.
		/// </summary>
		private static Dynamic AtlasInfo = null;
		private static int LoadedAtlases = 0;
		private static int _idCounter;
		private static int _atlasIdGen = 0;
		/// <summary>
		/// Textures GarbageCollect must never dispose, filled by SetUnCollectible and by atlases
		/// loaded with uncollectible true.
		/// </summary>
		static System.Collections.Generic.HashSet<Texture> UnCollectibleTextures = new System.Collections.Generic.HashSet<Texture>();

		public Texture handle;
		/// <summary>
		/// Normalized texture coordinates of the four corners, in the order top-left, top-right,
		/// bottom-right, bottom-left of the displayed image; UV1 to UV4 hold the same pairs as
		/// vectors.
		/// </summary>
		public float x1, x2, y1, y2, x3, y3, x4, y4;
		public Vec2 UV1, UV2, UV3, UV4;
		public float width;
		public float height;
		public float drawX;
		public float drawY;
		public float drawWidth;
		public float drawHeight;
		public bool rotated;
		public int frameX;
		public int frameY;
		public string scale9;
		public int Id { get; internal set; } = _idCounter++;
		public int atlasId = -1;

		/// <summary>
		/// Copies geometry and the Texture reference, so both regions share one GL texture; Id,
		/// scale9 and the scale9 cache are not copied.
		/// </summary>
		public Texture2D clone()
		{
			var newTexture = new Texture2D();
			newTexture.x1 = x1;
			newTexture.y1 = y1;
			newTexture.x2 = x2;
			newTexture.y2 = y2;
			newTexture.x3 = x3;
			newTexture.y3 = y3;
			newTexture.x4 = x4;
			newTexture.y4 = y4;
			newTexture.UV1 = UV1;
			newTexture.UV2 = UV2;
			newTexture.UV3 = UV3;
			newTexture.UV4 = UV4;
			newTexture.width = width;
			newTexture.height = height;
			newTexture.drawX = drawX;
			newTexture.drawY = drawY;
			newTexture.drawWidth = drawWidth;
			newTexture.drawHeight = drawHeight;
			newTexture.handle = handle;
			newTexture.rotated = rotated;
			newTexture.atlasId = atlasId;
			newTexture.frameX = frameX;
			newTexture.frameY = frameY;
			return newTexture;
		}

		/// <summary>
		/// Trims the given pixel amounts from each side in place and returns this. For a 256 wide
		/// texture, a left of 16 adds 0.0625 to x1 and x4. The corner order assumed is that of an
		/// unrotated region, and UV1 to UV4 keep their old values.
		/// </summary>
		public Texture2D contract(int left, int top, int right, int bottom)
		{
			float uLeft = left / (float)(handle.Width);
			float vTop = top / (float)(handle.Height);
			float uRight = right / (float)(handle.Width);
			float vBottom = bottom / (float)(handle.Height);
			this.x1 += uLeft;
			this.x4 += uLeft;
			this.x2 -= uRight;
			this.x3 -= uRight;
			this.y1 += vTop;
			this.y2 += vTop;
			this.y3 -= vBottom;
			this.y4 -= vBottom;
			this.drawWidth -= left + right;
			this.drawHeight -= top + bottom;
			this.drawX += left;
			this.drawY += top;
			return this;
		}

		public Texture2D flipHorizontal()
		{
			// Swaps the left and right corner pairs so the image is mirrored without moving
			// pixels; the trim offset drawX is reset to 0.
			float xTemp = this.x1;
			this.x1 = this.x2;
			this.x2 = xTemp;
			xTemp = this.x3;
			this.x3 = this.x4;
			this.x4 = xTemp;
			this.drawX = 0;
			return this;
		}

		public Texture2D flipVertical()
		{
			float yTemp = this.y1;
			this.y1 = this.y4;
			this.y4 = yTemp;
			yTemp = this.y2;
			this.y2 = this.y3;
			this.y3 = yTemp;
			this.drawY = 0;
			return this;
		}

		public static Texture2D get(string id)
		{
			if (id == null || id == "")
				return null;
			// The back buffer and screenshot are wrapped anew whenever their size changes, and are
			// kept out of the registry.
			if (id == "__backbuffer")
			{
				if (_BackBuffer == null || _BackBuffer.width != Graphics.BackBuffer.Width || _BackBuffer.height != Graphics.BackBuffer.Height)
					_BackBuffer = fromTexture(Graphics.BackBuffer);
				return _BackBuffer;
			}
			if (id == "@screenshot")
            {
				if (_ScreenShot == null || _ScreenShot.width != Graphics.Screenshot.Width || _ScreenShot.height != Graphics.Screenshot.Height)
					_ScreenShot = fromTexture(Graphics.Screenshot);
				return _ScreenShot;
			}
			var result = map[id];
			// A cached region whose Texture reports zero size is dropped and loaded again.
			if (result != null && result.handle != null && !result.handle.Valid)
			{
				map.Remove(id);
				result = null;
			}
			if (result == null)
			{
				var t = new Texture();
				t.Load("img/" + id + ".png");
				if (!t.Valid)
					t.Load("img/" + id + ".jpg");
				result = fromTexture(t);
				// Missing art is not kept, so GarbageCollect only meets real textures.
				if (result != null)
					map[id] = result;
			}
			if (result == null)
			{
				if (AtlasInfo == null)
				{
					string contents = Asset.Load<string>("atlas.json");
					if (contents!= null)
                    {
						AtlasInfo = Json.parse<Dynamic>(contents);
                    }
                    else
						AtlasInfo = new Dynamic();
				}
				// Looking up an atlas frame loads the whole atlas, which registers all of its
				// frames, and then reads this id from the registry; a frame missing from that
				// atlas's list still yields null.
				var atlasMap = AtlasInfo.ToDynamic("map");
				if (atlasMap != null && AtlasInfo["atlas"] is List<object> atlases && atlasMap.TryGetValue(id, out object idx))
				{
					var atlas = atlases[idx.ToInt()];
					loadVellezaAtlas(atlas.ToString("i"), atlas.ToString("j"), idx.ToInt());
					result = Texture2D.map[id];
				}
			}
			return result;
		}

		/// <summary>
		/// Loads every listed atlas, replacing frames already registered under the same ids; by
		/// default their textures are exempt from GarbageCollect.
		/// </summary>
		public static void LoadAllAtlases(bool uncollectible = true)
        {
			if (AtlasInfo == null)
			{
				string contents = Asset.Load<string>("atlas.json");
				if (contents != null)
				{
					AtlasInfo = Json.parse<Dynamic>(contents);
				}
				else
					AtlasInfo = new Dynamic();
			}
			var atlases = AtlasInfo["atlas"] as List<object>;
			if (atlases == null)
				return;
			for (int i = 0; i < atlases.Count; i++)
			{
				object atlas = atlases[i];
				loadVellezaAtlas(atlas.ToString("i"), atlas.ToString("j"), i, uncollectible);
			}
		}

		public static void register(string id, Texture2D texture)
        {
			map[id] = texture;
		}

		/// <summary>
		/// Wraps a whole Texture as one region with corners from 0 to 1; because the image size
		/// equals the texture size, ix2 and iy2 are always 1. Returns null for a zero-size texture,
		/// and x and y only set frameX and frameY.
		/// </summary>
		public static Texture2D fromTexture(Texture texture, int x = 0, int y = 0, bool rotated = false)
		{
			if (texture.Width <= 0 || texture.Height <= 0)
				return null;
			var result = new Texture2D();
			result.handle = texture;
			int width = texture.Width, height = texture.Height;
			int imgWidth, imgHeight;
			float ix, iy, ix2, iy2;
			imgWidth = texture.Width;
			imgHeight = texture.Height;
			ix = 0;
			iy = 0;
			ix2 = width / (float)imgWidth;
			iy2 = height / (float)imgHeight;
			result.x1 = ix;
			result.y1 = iy;
			result.x2 = ix2;
			result.y2 = iy;
			result.x3 = ix2;
			result.y3 = iy2;
			result.x4 = ix;
			result.y4 = iy2;
			result.width = result.drawWidth = width;
			result.height = result.drawHeight = height;
			result.drawX = result.drawY = 0;
			result.frameX = x;
			result.frameY = y;
			result.UV1 = new Vec2(result.x1, result.y1);
			result.UV2 = new Vec2(result.x2, result.y2);
			result.UV3 = new Vec2(result.x3, result.y3);
			result.UV4 = new Vec2(result.x4, result.y4);
			return result;
		}

		/// <summary>
		/// Rebuilds the corners from frame position and draw size, and does nothing without a
		/// handle or with an empty draw size. For a 512x256 texture, frame (64, 32) and draw size
		/// 128x64, unrotated corners span (0.125, 0.125) to (0.375, 0.375); rotated, x1 = 128/512 =
		/// 0.25 and y2 = 160/256 = 0.625.
		/// </summary>
		void _CalculateNormalized()
		{
			if (handle == null || drawWidth <= 0 || drawHeight <= 0)
				return;
			var uu = 1f / handle.Width;
			var vv = 1f / handle.Height;
			if (rotated)
			{
				x1 = (frameX + drawHeight) * uu;
				y1 = frameY * vv;
				x2 = x1;
				y2 = (frameY + drawWidth) * vv;
				x3 = frameX * uu;
				y3 = y2;
				x4 = x3;
				y4 = y1;

			}
			else
			{
				x1 = frameX * uu;
				y1 = frameY * vv;
				x2 = (frameX + drawWidth) * uu;
				y2 = y1;
				x3 = x2;
				y3 = (frameY + drawHeight) * vv;
				x4 = x1;
				y4 = y3;
			}
			UV1 = new Vec2(x1, y1);
			UV2 = new Vec2(x2, y2);
			UV3 = new Vec2(x3, y3);
			UV4 = new Vec2(x4, y4);
		}

		/// <summary>
		/// Crops a pixel rectangle, given in the base region's untrimmed frame, into result or a
		/// new region; GetScale9 uses this version. Either branch zeroes the draw size when the
		/// crop starts past the trimmed content.
		/// </summary>
		public static Texture2D fromTexture2DOld(Texture2D @base, int x, int y, int width, int height, Texture2D result = null)
		{
			if (width <= 0 || height <= 0 || @base == null || @base.handle == null || !@base.handle.Valid)
				return null;
			if (result == null)
				result = new Texture2D();
			result.rotated = @base.rotated;
			if (@base.rotated)
			{
				R0.set(
					@base.frameX + @base.drawHeight + @base.drawY -@base.height,
                @base.frameY - @base.drawX,
					@base.height,
					@base.width
				);
				R1.set(R0.right - y - height, R0.y + x, height, width);
				R0.intersection(R1, R2);
				result.handle = @base.handle;
				result.drawY = Math.Max(0, (int)(R2.right - (R0.right - @base.drawY)));
				result.drawX = Math.Max(0, (int)(R0.y + @base.drawX - R2.y));
				result.frameX = (int)Math.Max(R2.x, @base.frameX);
				result.frameY = (int)Math.Max(R2.y, @base.frameY);
				result.drawWidth = (int)Math.Min(Math.Max(R2.height - result.drawX, 0), @base.drawWidth);
				result.drawHeight = (int)Math.Min(Math.Max(R2.width - result.drawY, 0), @base.drawHeight);
				result.width = (int)R2.height;
				result.height = (int)R2.width;
				if (result.frameX >= @base.frameX + @base.drawHeight || result.frameY >= @base.frameY + @base.drawWidth)
					result.drawWidth = result.drawHeight = 0;
			}
			else
            {
				R0.set(@base.frameX - @base.drawX, @base.frameY - @base.drawY, @base.width, @base.height);
				R1.set(R0.x + x, R0.y + y, width, height);
				R0.intersection(R1, R2);
				result.handle = @base.handle;
				result.drawX = Math.Max(0, (int)(@base.frameX - R2.x));
				result.drawY = Math.Max(0, (int)(@base.frameY - R2.y));
				result.frameX = (int)Math.Max(R2.x, @base.frameX);
				result.frameY = (int)Math.Max(R2.y, @base.frameY);
				result.drawWidth = (int)Math.Min(Math.Max(R2.width - result.drawX, 0), @base.drawWidth);
				result.drawHeight = (int)Math.Min(Math.Max(R2.height - result.drawY, 0), @base.drawHeight);
				result.width = (int)R2.width;
				result.height = (int)R2.height;
				if (result.frameX >= @base.frameX + @base.drawWidth || result.frameY >= @base.frameY + @base.drawHeight)
					result.drawWidth = result.drawHeight = 0;
			}

			result._CalculateNormalized();
			return result;
		}

		/// <summary>
		/// Crops a rectangle at (x, y) of size width by height in the base region's untrimmed
		/// frame, returning null for an empty size or invalid base. The result's width and height
		/// cover the crop clipped to the frame, while its draw size covers only the trimmed content
		/// inside it.
		/// </summary>
		public static Texture2D fromTexture2D(Texture2D @base, int x, int y, int width, int height, Texture2D result = null)
		{
			if (width <= 0 || height <= 0 || @base == null || @base.handle == null || !@base.handle.Valid)
				return null;
			if (result == null)
				result = new Texture2D();
			result.rotated = @base.rotated;
			result.handle = @base.handle;
			if (@base.rotated)
            {
				// The matrix, built from a -90 degree rotation and the texture height, turns the
				// rotated texture layout into an upright space; the crop is done there on plain
				// rectangles, and InverseTransform maps the kept content's corner back to texture
				// coordinates.
				var rotateMat = Mat4x4.Temp;
				rotateMat.Compose(0, @base.handle.Height, 0, 1, 1, 1, 0, 0, -90, 0, 0, 0);
				var origFrame = rotateMat.Transform(new Vec3(@base.frameX + @base.drawHeight, @base.frameY));
				// R0 is the untrimmed frame, R1 the requested crop clipped to it, R2 the trimmed
				// content and R3 the part of the content that survives the crop.
				R0.set(origFrame.X - @base.drawX, origFrame.Y - @base.drawY, @base.width, @base.height);
				R1 = R0.intersection(new Rectangle2D(R0.x + x, R0.y + y, width, height), R1);
				R2.set(origFrame.X, origFrame.Y, @base.drawWidth, @base.drawHeight);
				R3 = R2.intersection(R1, R3);
				result.drawX = (int)(R3.x - R1.x);
				result.drawY = (int)(R3.y - R1.y);
				result.drawWidth = (int)R3.width;
				result.drawHeight = (int)R3.height;
				result.width = (int)R1.width;
				result.height = (int)R1.height;
				var finalFrame = rotateMat.InverseTransform(new Vec3(R3.x, R3.bottom));
				result.frameX = (int)finalFrame.X;
				result.frameY = (int)finalFrame.Y;
			}
			else
			{
				// Example: frameX 100, drawX 10, width 50 and a crop at x 5 of width 20 give R0.x
				// 90 and R2 from 95 to 115; then drawX = 100 - 95 = 5, frameX stays 100 and, with
				// a base drawWidth of at least 15, drawWidth = 20 - 5 = 15.
				R0.set(@base.frameX - @base.drawX, @base.frameY - @base.drawY, @base.width, @base.height);
				R1.set(R0.x + x, R0.y + y, width, height);
				R0.intersection(R1, R2);
				result.handle = @base.handle;
				result.drawX = Math.Max(0, (int)(@base.frameX - R2.x));
				result.drawY = Math.Max(0, (int)(@base.frameY - R2.y));
				result.frameX = (int)Math.Max(R2.x, @base.frameX);
				result.frameY = (int)Math.Max(R2.y, @base.frameY);
				result.drawWidth = (int)Math.Min(Math.Max(R2.width - result.drawX, 0), @base.drawWidth);
				result.drawHeight = (int)Math.Min(Math.Max(R2.height - result.drawY, 0), @base.drawHeight);
				result.width = (int)R2.width;
				result.height = (int)R2.height;
				if (result.frameX >= @base.frameX + @base.drawWidth || result.frameY >= @base.frameY + @base.drawHeight)
					result.drawWidth = result.drawHeight = 0;
			}

			result._CalculateNormalized();
			return result;
		}

		/// <summary>
		/// Builds a region from four corner points in texture pixels divided by the texture size;
		/// frame position and draw offsets are left at 0.
		/// </summary>
		public static Texture2D FromCoordinates(Texture texture, int width, int height, int x1, int y1, int x2, int y2, int x3, int y3, int x4, int y4)
		{
			float imgW, imgH;
			imgW = texture.Width;
			imgH = texture.Height;
			var result = new Texture2D();
			result.handle = texture;
			result.x1 = x1 / imgW;
			result.y1 = y1 / imgH;
			result.x2 = x2 / imgW;
			result.y2 = y2 / imgH;
			result.x3 = x3 / imgW;
			result.y3 = y3 / imgH;
			result.x4 = x4 / imgW;
			result.y4 = y4 / imgH;
			result.width = result.drawWidth = width;
			result.height = result.drawHeight = height;
			return result;
		}

		/// <summary>
		/// Loads an atlas image and its frame list and registers each frame by id, returning
		/// atlasId, or -1 when atlasId is -1, the image is invalid or the list fails to parse (the
		/// Texture is then disposed). The list is flat with 11 values per frame: id, frameX,
		/// frameY, drawWidth, drawHeight, width, height, drawX, drawY, a rotated flag of 1, and a
		/// scale9 string or null.
		/// </summary>
		public static int loadVellezaAtlas(string imgPath, string jsonPath, int atlasId = -1, bool uncollectible = false)
		{
			if (atlasId == -1)
				return -1;
			var t = new Texture();
			t.AtlasId = atlasId;
			t.Load(imgPath);
			if (!t.Valid)
				return -1;
			var texture2D = fromTexture(t);
			var info = Json.parse<List<object>>(Asset.Load<string>(jsonPath));
			if (info == null)
			{
				t.Dispose();
				return -1;
			}
			if (uncollectible)
				UnCollectibleTextures.Add(t);
			int j = 0;
			// A trailing partial entry makes an index run past the list's end and throw.
			while (j < info.Count)
			{
				var id = info[j++].ToString();
				var data = new Texture2D();
				data.handle = t;
				data.frameX = info[j++].ToInt();
				data.frameY = info[j++].ToInt();
				data.drawWidth = info[j++].ToInt();
				data.drawHeight = info[j++].ToInt();
				data.width = info[j++].ToInt();
				data.height = info[j++].ToInt();
				data.drawX = info[j++].ToInt();
				data.drawY = info[j++].ToInt();
				data.rotated = info[j++].ToInt() == 1;
				data.scale9 = info[j++] as string;
				data._CalculateNormalized();
				data.atlasId = atlasId;

				map[id] = data;
			}
			LoadedAtlases |= 1 << atlasId;
			return atlasId;
		}

		public static void unloadAtlas(int id)
		{

		}

		/// <summary>
		/// Disposes the region's whole Texture, which every frame of the same atlas shares, yet
		/// removes only this id from the registry.
		/// </summary>
		public static void unload(string id)
        {
			Texture2D tex = map[id];
			if (tex != null)
            {
				if (tex.handle != null)
					tex.handle.Dispose();
				map.Remove(id);
			}
		}

		public static void SetUnCollectible(Texture texture)
		{
			UnCollectibleTextures.Add(texture);
		}

		/// <summary>
		/// Collects all registered handles, subtracts those used by drawables the stage marks and
		/// the uncollectible set, removes every id pointing at what remains, then disposes it. A
		/// region held outside the registry keeps its Texture alive only if the stage marks it.
		/// </summary>
		public static void GarbageCollect()
		{
			var drawables = new HashSet<Texture2D>();
			Stage2D.I.MarkTextures(drawables);
			var allHandles = new HashSet<Texture>();
			foreach (var t in map.Values)
			{
				allHandles.Add(t.handle);
			}
			foreach (var dr in drawables)
			{
				allHandles.Remove(dr.handle);
			}
			foreach (var d in UnCollectibleTextures)
			{
				allHandles.Remove(d);
			}
			var toRemove = new List<string>();
			foreach (var key in map.Keys)
			{
				var tex = map[key];
				if (allHandles.Contains(tex.handle))
				{
					toRemove.Add(key);
				}
			}
			toRemove.ForEach(key =>
			{
				map.Remove(key);
			});
			foreach (var handle in allHandles)
				handle.Dispose();
		}

		static Texture2D _BackBuffer;
		static Texture2D _ScreenShot;

		Map<string, Scale9Info> _scale9Cache;
		/// <summary>
		/// Splits this region into nine parts using a key of at least four comma-separated numbers:
		/// grid left, top, width and height in untrimmed-frame pixels. Parts run row by row, and
		/// results are cached per key; a shorter key returns null and is parsed again on each call.
		/// Example: key 10,10,30,20 with drawX 0 and drawWidth 50 gives columns 0-10, 10-40 and
		/// 40-50.
		/// </summary>
		public Scale9Info GetScale9(string key)
        {
			if (_scale9Cache == null)
				_scale9Cache = new Map<string, Scale9Info>();
			var ret = _scale9Cache[key];
			if (ret == null)
            {
				var parts = key.Split(",");
				if (parts.Length >= 4)
                {
					var grid = new Rectangle2D(parts[0].ToInt(), parts[1].ToInt(), parts[2].ToInt(), parts[3].ToInt());
					var left = 0;
					var top = 0;
					var gridLeft = (int)grid.x;
					var gridTop = (int)grid.y;
					var gridRight = gridLeft + (int)grid.width;
					var gridBottom = gridTop + (int)grid.height;
					var fullWidth = Mathf.Round(drawWidth + drawX);
					var fullHeight = Mathf.Round(drawHeight + drawY);
					ret = _scale9Cache[key] = new Scale9Info
					{ 
						Parts = new[]
						{
							Texture2D.fromTexture2DOld(this, left, top, gridLeft - left, gridTop),
							Texture2D.fromTexture2DOld(this, gridLeft, top, gridRight - gridLeft, gridTop),
							Texture2D.fromTexture2DOld(this, gridRight, top, fullWidth - gridRight, gridTop),
							Texture2D.fromTexture2DOld(this, left, gridTop, gridLeft - left, gridBottom - gridTop),
							Texture2D.fromTexture2DOld(this, gridLeft, gridTop, gridRight - gridLeft, gridBottom - gridTop),
							Texture2D.fromTexture2DOld(this, gridRight, gridTop, fullWidth - gridRight, gridBottom - gridTop),
							Texture2D.fromTexture2DOld(this, left, gridBottom, gridLeft - left, fullHeight - gridBottom),
							Texture2D.fromTexture2DOld(this, gridLeft, gridBottom, gridRight - gridLeft, fullHeight - gridBottom),
							Texture2D.fromTexture2DOld(this, gridRight, gridBottom, fullWidth - gridRight, fullHeight - gridBottom),
						},
						Grid = grid,
					};
				}
            }
			return ret;
		}
	}
}
