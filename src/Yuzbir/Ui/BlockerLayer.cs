/*
 * Dims the screen with half-transparent fills and cuts rectangular holes in them. Rebuild resets
 * the layer to one fill of its own size. Each AddHole replaces every fill it overlaps with the
 * pieces around the overlap and places a non-interactive marker over the hole. AddHoleBySprite
 * sizes a hole from a sprite's position and scaled size. Holes accumulate until the next Rebuild.
 */
using System.Collections.Generic;
using Velleza;
using Yuzbir.Model;

namespace Yuzbir.Ui {
	public class BlockerLayer : Group2D {
        public string EmptySrc { get; set; }
        public string EmptyScale9Grid { get; set; }

        /// <summary>
        /// The alpha byte of the colour is forced to FF; the see-through look comes from the 0.5
        /// Alpha.
        /// </summary>
        public int PartColor { get; set; }

        public void Rebuild()
        {
            // Clears every fill and every hole marker, so all earlier holes are gone.
            RemoveAllChildren();


            var fill = new Fill {
                Snap = UISprite.SnapEnum.Center,
                Width = Width,
                Height = Height,
                Alpha = 0.5f,
                Color = 0xFF000000 | (uint) PartColor
            };

            AddChild(fill);

        }

        public void AddHoleBySprite(Sprite2D src, float dx, float dy, float dw, float dh,string name)
        {


            // A null or detached sprite gives no hole and no error.
            if (src == null || src.Parent == null)
            {
                return;
            }

            Point2D p0 = src.ToCoordinateSystem(this, 0f, 0.0f);
            float x = p0.x + dx;
            float y = p0.y + dy;
                
            // The size is the natural size times the scale, so a 92×126 sprite at scale 0.5 yields
            // 46×63 before the offsets.
            float width = src.GetNaturalWidth()*src.ScaleX;
            float height = src.GetNaturalHeight()*src.ScaleY;

            // Values are truncated to whole units before the hole is cut.
            AddHole((int)x, (int)y, (int)(width+dw), (int)(height+dh), name);

        }

        /// <summary>
        /// Fills are treated as rectangles whose X,Y is the top-left corner, as the pieces made
        /// here are with pivot 0,0.
        /// </summary>
        public void AddHole(int x,int y,int width,int height,string name)
        {
            int destX = x + width;
            int destY = y + height;

            Sprite2D target = FirstChild;

            List<Fill>   emptyRegions = new List<Fill>();
            List<Fill>   oldFills = new List<Fill>();

            // The walk over the Next links only collects changes. Children are removed and added
            // after it, so the links it follows stay unchanged.
            while (target != null)
            {
                if (target is Fill)
                {
                    var fill = target as Fill;

                    // The overlap rectangle runs from interX,interY to interRight,interBottom.
                    var interX = fill.X > x ? fill.X : x;
                    var interY = fill.Y > y ? fill.Y : y;
                    var interRight = fill.X + fill.Width < destX ? fill.X + fill.Width : destX;
                    var interBottom = fill.Y + fill.Height < destY ? fill.Y + fill.Height : destY;

                    float interWidth = interRight - interX;
                    float interHeight = interBottom - interY;

                    // A zero or negative width or height means this fill misses the hole, so it is
                    // left as it is.
                    if (interWidth > 0 && interHeight > 0)
                    {
                        var fillDestX = fill.X + fill.Width;
                        var fillDestY = fill.Y + fill.Height;

                        // Eight pieces surround the overlap: three down the left, three down the
                        // right, one above and one below. Example: a 100×100 fill at 0,0 with a
                        // 40×10 hole at 20,30 keeps left pieces 20 wide, right pieces from 60 to
                        // 100, a 40×30 piece above and a 40×60 piece below. Together they cover
                        // all but the 400 units of the hole.
                        var emptyRegionFills = new List<List<float>>
                        {
                            new List<float>
                            {
                                fill.X,
                                fill.Y,
                                interX - fill.X,
                                interY - fill.Y,
                            },
                            new List<float>
                            {
                                fill.X,
                                interY,
                                interX - fill.X,
                                interBottom - interY,

                            },
                            new List<float>
                            {
                                fill.X,
                                interBottom,
                                interX - fill.X,
                                fillDestY -interBottom,
                            },

                            new List<float>
                            {
                                interRight,
                                fill.Y,
                                fillDestX - interRight,
                                interY - fill.Y,
                            },
                            new List<float>
                            {
                                interRight,
                                interY,
                                fillDestX - interRight,
                                interBottom - interY,
                            },
                            new List<float>
                            {
                                interRight,
                                interBottom,
                                fillDestX - interRight,
                                fillDestY - interBottom,
                            },
                            new List<float>
                            {
                                interX,
                                fill.Y,
                                interRight - interX,
                                interY - fill.Y,
                            },
                            new  List<float>
                            {
                                interX,
                                interBottom,
                                interRight -interX,
                                fillDestY- interBottom,
                            },

                        };

                        for (int i = 0; i < emptyRegionFills.Count; i++)
                        {
                            var emptyRegionFill = emptyRegionFills[i];

                            // Pieces with no area are skipped, as when the hole touches the fill's
                            // edge: a hole at x 0 leaves all three left pieces zero wide.
                            if (emptyRegionFill[2] > 0 && emptyRegionFill[3] > 0)
                            {
                                var emptyRegion = new Fill
                                {
                                    Width = emptyRegionFill[2],
                                    Height = emptyRegionFill[3],
                                    Pivot = "0,0",
                                    X = emptyRegionFill[0],
                                    Y = emptyRegionFill[1],
                                    Alpha = 0.5f,
                                    Color = 0xFF000000 | (uint)PartColor,
                                    Interactive = true
                                };
                                emptyRegions.Add(emptyRegion);
                            }
                        }

                        if (oldFills.IndexOf(fill) == -1)
                        {
                            oldFills.Add(fill);
                        }

                    }
                    
                }

                target = target.Next;
            }

            for (int i = 0; i < oldFills.Count; i++)
            {
                RemoveChild(oldFills[i], false);
            }

            for (int i = 0; i < emptyRegions.Count; i++) {
                AddChild(emptyRegions[i]);
            }

            // Marks the hole without input of its own, so a touch inside the hole reaches what
            // lies below.
            var emptyImage = new Image9
            {
                Src = EmptySrc,
                Scale9Grid = EmptyScale9Grid,
                Pivot = "0,0",
                Color = 0xFF000000 | (uint) PartColor,
                Width = width,
                Height = height,
                X = x,
                Y = y,
                Name = name,
                Interactive = false
            };
            // The marker is an Image9, not a Fill, so later holes never split it; it stays until
            // the next Rebuild.
            AddChild(emptyImage);
        }
    }
}
