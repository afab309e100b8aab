/*
 * Turns registered TrueType font data into sized fonts, blurred or not, whose glyphs are
 * rasterised on demand into a shared or per-font texture atlas. getTTF creates and caches one font
 * for each name, size and blur, and a blurred font keeps an unblurred parent of the same name and
 * size. getGlyph reserves an atlas cell, builds a texture with UVs for it, caches the glyph and
 * pushes it onto one of two static queues. Step runs as a pre-render action or from Prebuild and
 * draws unblurred glyphs before blurred ones, which copy and blur their parent's pixels.
 * invalidateFonts resets every cached font and clears the shared atlas.
 */
using System;

namespace Velleza
{
    public class TrueTypeGlyph : Glyph
    {
        public TrueTypeGlyph( Texture2D texture, int width, int advance, int code) : base(texture,width,advance,code)
        {
        }
        /// <summary>
        /// Atlas cell of the glyph in pixels, blur padding included; _BuildGlyph draws into it, and
        /// a blurred glyph copies from its parent's cell.
        /// </summary>
        internal int gx, gy, gw, gh;
        /// <summary>
        /// Link in the static queue that Step walks.
        /// </summary>
        internal TrueTypeGlyph next;
        internal TruetypeFont ttf;
    }
    public class TruetypeFont : Font
    {
        /// <summary>
        /// Parsed font data keyed by registration id; registering the same id again replaces the
        /// entry, but fonts already built keep the data they were given.
        /// </summary>
        internal static Map<string, StbFont> ttfCache = new Map<string, StbFont>();
        private StbFont info;
        private float scaleForPixelHeight;
        private int blurSize;
        private TruetypeFont parent;
        /// <summary>
        /// Singly linked queues of glyphs whose cells are reserved but not yet drawn, shared by all
        /// fonts; new glyphs are pushed at the head.
        /// </summary>
        private static TrueTypeGlyph _dirtyList, _dirtyBlurList;
        private static DynamicTextureAtlas _GlobalAtlas;
        private TruetypeFont(string id, StbFont info, int size, int blurSize = 0)
        {
            if (id.Contains("bold"))
            {
                Console.WriteLine("");

            }
            this.id = id;
            this.size = size;
            this.info = info;
            this.blurSize = blurSize;
            invalidate();
        }
        /// <summary>
        /// Pixel line height for a point size: 14 gives round(16.8) = 17.
        /// </summary>
        private static int ttfScale(float size)
        {
            return Convert.ToInt32(MathF.Round(size * 1.2f));
        }

        /// <summary>
        /// Rescales the font's vertical metrics to the line height and stores the new metrics. It
        /// then drops every cached glyph by replacing the map, and increments version.
        /// </summary>
        void invalidate()
        {
            int lineHeightValue = ttfScale(size);
            int scale = 1;

            info.GetVMetrics(out var ascentUnits, out var descentUnits, out var lineGapUnits);

            var scaleForPixelHeight = info.GetScaleForPixelHeight(lineHeightValue);

            ascent = MathF.Round(ascentUnits * scaleForPixelHeight);
            var descent = MathF.Round(descentUnits * scaleForPixelHeight);
            var linegap = MathF.Round(lineGapUnits * scaleForPixelHeight);

            lineHeight = (int)MathF.Round(lineHeightValue);
            // The baseline-to-baseline step adds the scaled line gap to the line height.
            lineStep = (int)MathF.Round(lineHeight + linegap);

            int spaceIndex = info.Find(32);
            // Find returning 0 means the font has no space glyph, so the width falls back to the
            // scale times SpaceScale, with no advance.
            if (spaceIndex == 0)
            {
                spaceWidth = (int)(scaleForPixelHeight * info.SpaceScale);
            }
            else
            {
                info.GetHMetrics(spaceIndex, out var spaceAdvance, out var spaceBearing);
                spaceWidth = (int)MathF.Round(spaceAdvance * scaleForPixelHeight * scale * info.SpaceScale);
            }

            glyphMap = new Map<int, Glyph>();
            version++;
            this.scaleForPixelHeight = scaleForPixelHeight;
        }
        public override Glyph getGlyph( int code)
        {
            // Space and control codes get no glyph; spaceWidth covers the space.
            if (code <= 32) return null;

            var rc = glyphMap[code];
            if (rc != null) return rc;

            int scale = 1;

            var scaleForPixelHeight = this.scaleForPixelHeight;
            var nativeCode = info.Find(code);
            // A code the font lacks returns null without caching, so it is looked up again on
            // every call.
            if (nativeCode == 0) return null;

            info.GetHMetrics(nativeCode, out var advanceWidth, out var leftBearing);

            info.GetRect(nativeCode, scaleForPixelHeight, scaleForPixelHeight, out var vx0, out var vy0, out var vx1, out var vy1);

            // The cell adds blurSize on each side, so a 10×12 box with blur 2 needs a 14×16 cell.
            var w = vx1 - vx0 + blurSize * 2;
            var h = vy1 - vy0 + blurSize * 2;

            if (info.TargetAtlas == null)
            {
                // Fonts registered without an atlas share one 2048×2048 atlas, created on first
                // use.
                if (_GlobalAtlas == null) _GlobalAtlas = new DynamicTextureAtlas(2048, 2048, 1);
                info.TargetAtlas = _GlobalAtlas;
            }

            var atlas = info.TargetAtlas;

            var xy = atlas.allocate(w, h);
            // A full atlas yields null and nothing is cached, so a later call retries the
            // allocation.
            if (xy == null) return null;

            var x = xy[0];
            var y = xy[1];

            var newTexture = new Texture2D();
            texture = newTexture.handle = atlas.pixmap;
            newTexture.drawWidth = newTexture.width = w;
            newTexture.drawHeight = newTexture.height = h;
            newTexture.drawX = vx0;
            // Adds the ascent so the glyph box, measured from the baseline, is placed from the top
            // of the line.
            newTexture.drawY = (int)MathF.Round(vy0+ascent*scale);
            newTexture.rotated = false;

            // UVs are the cell corners divided by the atlas size, clockwise from top-left: x 100
            // and w 14 in a 2048-wide atlas give 100/2048 ≈ 0.049 to 114/2048 ≈ 0.056.
            var t1 = 1 / (float)atlas.pixmap.Width;
            var t2 = 1 / (float)atlas.pixmap.Height;
            var ux = xy[0] * t1;
            var uy = xy[1] * t2;
            var ux2 = (xy[0] + w) * t1;
            var uy2 = (xy[1] + h) * t2;

            newTexture.x1 = ux; newTexture.y1 = uy;
            newTexture.x2 = ux2; newTexture.y2 = uy;
            newTexture.x3 = ux2;
            newTexture.y3 = uy2;
            newTexture.x4 = ux;
            newTexture.y4 = uy2;

            newTexture.UV1 = new Vec2(newTexture.x1, newTexture.y1);
            newTexture.UV2 = new Vec2(newTexture.x2, newTexture.y2);
            newTexture.UV3 = new Vec2(newTexture.x3, newTexture.y3);
            newTexture.UV4 = new Vec2(newTexture.x4, newTexture.y4);

            var newGlyph = new TrueTypeGlyph(newTexture, w, (int)MathF.Round(advanceWidth * scaleForPixelHeight), code);


            newGlyph.leftSideBearing = (int)MathF.Round(leftBearing * scaleForPixelHeight);
            newGlyph.nativeCode = nativeCode;
            newGlyph.gx = x; newGlyph.gy = y; newGlyph.gw = w; newGlyph.gh = h;
            newGlyph.ttf = this;

            glyphMap[code] = newGlyph;

            if (blurSize == 0)
            {
                newGlyph.next = _dirtyList;
                _dirtyList = newGlyph;
            }
            else
            {
                // The parent glyph is queued too, so Step draws its pixels before this glyph
                // copies them.
                parent.getGlyph(code);
                newGlyph.next = _dirtyBlurList;
                _dirtyBlurList = newGlyph;
            }

            // Step empties both queues, so one run draws every glyph queued so far.
            Graphics.AddPreRenderAction(Step);
            return newGlyph;
        }
        public static void Step()
        {
            // Unblurred glyphs go first because blurred ones read their parent's pixels from the
            // atlas.
            var node = _dirtyList;
            while (node != null)
            {
                _BuildGlyph(node);
                node = node.next;
            }
            _dirtyList = null;
            node = _dirtyBlurList;
            while (node != null)
            {
                _BuildGlyph(node);
                node = node.next;
            }
            _dirtyBlurList = null;
        }

        private static void _BuildGlyph(TrueTypeGlyph g)
        {
            var x = g.gx;
            var y = g.gy;
            var w = g.gw;
            var h = g.gh;
            var scaleForPixelHeight = g.ttf.scaleForPixelHeight;
            var blurSize = g.ttf.blurSize;
            var atlas = g.ttf.info.TargetAtlas;

            // A blurred cell gets the parent's drawn glyph copied in, inset by blurSize, and then
            // the whole cell is blurred so the padding takes the spread.
            if (blurSize > 0)
            {
                // The parent glyph was queued with this one and drawn first; null means the atlas
                // had no room for it.
                var noblur = g.ttf.parent.getGlyph( g.code) as TrueTypeGlyph;
                if (noblur == null) return;
                atlas.pixmap.Copy(noblur.gx, noblur.gy, noblur.gw, noblur.gh, x + blurSize, y + blurSize);
                atlas.pixmap.Blur(x, y, w, h, blurSize);
            }
            else
            {
                x += blurSize;
                y += blurSize;
                g.ttf.info.Draw(g.nativeCode, atlas.pixmap, x, y, w - blurSize * 2, h - blurSize * 2, scaleForPixelHeight, scaleForPixelHeight);
            }
            // Flags the whole cell as changed in the pixmap.
            atlas.pixmap.MarkDirty(g.gx, g.gy, g.gw, g.gh);
        }

        public override float getKerning(Glyph g1, Glyph g2)
        {
            // Ignores the second glyph and returns the first glyph's advance.
            return g1.advance;
        }


        public static void registerTTF(string path, string id, float spaceScale = 1.0f)
        {
            // A missing asset leaves nothing registered and reports nothing.
            var bytes = Asset.Load<byte[]>(path);
            if (bytes != null)
            {
                registerTTFEmbedded(bytes, id, null, spaceScale);
            }
        }


        public static void registerTTFEmbedded(byte[] bytes, string id, DynamicTextureAtlas targetAtlas = null, float spaceScale = 1.0f)
        {
            if (bytes == null) return;
            // Data that fails to parse is reported by id and not cached.
            var info = StbFont.Load(bytes);
            if (info != null)
            {
                info.TargetAtlas = targetAtlas;
                info.SpaceScale = spaceScale;
                ttfCache[id] = info;
            }
            else
            {
                Console.WriteLine("Error: " + id + " can't register as TTF");
            }
        }
        public static void RegisterFromConfig(Xml config)
        {
            if (config == null) return;
            // Each child named TTF is registered from its Path and Name values.
            foreach (var node in config.children)
                if (node.nodeName == "TTF") registerTTF(node["Path"], node["Name"]);
        }
        public static Font getTTF(string name, float size, int blurSize = 0)
        {
            // Rounds the size to an even pixel size, so 12 stays 12 and 13 becomes 14. The cache
            // key uses the unrounded size, so 13 and 14 are separate fonts with the same metrics.
            var innerSize = (int)((size + 1) / 2) * 2;
            var descString = name + "-" + size.ToString() + "-" + blurSize.ToString();
            var rc = fontCache[descString];
            if (rc != null)
                return rc;
            var info = ttfCache[name];
            if (info != null)
            {
                var f = new TruetypeFont(name, info, innerSize, blurSize);
                // A blurred font fetches or creates the unblurred font of the same name and size,
                // and its glyphs copy their pixels from that font.
                f.parent = (blurSize > 0) ? getTTF(name, size, 0) as TruetypeFont : null;
                rc = f;
                fontCache[descString] = rc;
                return rc;
            }
            // Unregistered names return null and cache nothing.
            return null;
        }

        public static void invalidateFonts()
        {
            // Only TruetypeFont entries in the font cache are reset; other Font kinds are skipped.
            foreach (var v in fontCache.Values)
            {
                var c = v as TruetypeFont;
                if (c != null) c.invalidate();
            }
            if (_GlobalAtlas != null) _GlobalAtlas.clear();
            // Glyphs still waiting to be drawn point at cells the cleared atlas hands out again.
            _dirtyList = _dirtyBlurList = null;
        }

        public static void Prebuild(string face, int size, int blurSize, int[] codes)
        {
            if (codes == null || codes.Length == 0) return;
            var font = getTTF(face, size, blurSize);
            if (font != null)
            {
                for (int i = 0; i < codes.Length; i++)
                {
                    font.getGlyph(codes[i]);
                }
                // getGlyph only queues glyphs, so Step runs until both queues are empty, leaving
                // every requested glyph drawn in the atlas.
                while (_dirtyList != null || _dirtyBlurList != null)
                {
                    Step();
                }
            }
        }
    }
}
