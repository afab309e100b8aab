/*
 * Small tile sprite that redraws its own canvas when No changes: the texture ss plus the number,
 * with a marker on top when IsMyStone is set.
 */
using Velleza;

namespace Yuzbir.Table
{
    public class SmallStone : UISprite
    {
        public bool IsMyStone;
        public int No
        {
            get => _no;
            set
            {
                // _no starts at -1, so the first assignment of any other value draws; set
                // IsMyStone before No, because changing it alone does not redraw.
                if (_no != value)
                {
                    if (Canvas == null)
                    {
                        Canvas = Canvas.Alloc();
                    }
                    Canvas.Clear();
                    DrawTexture(Texture2D.get($"ss{value}"));
                    if (IsMyStone)
                    {
                        DrawTexture(Texture2D.get("ico-mystone"));
                    }
                    _no = value;
                }
            }
        }
        public const int HEIGHT = 50;
        public const int WIDTH = 38;
        private int _no = -1;

        private void DrawTexture(Texture2D tex)
        {
            if (tex == null)
            {
                return;
            }
            Canvas.DrawQuad(tex, Color);
        }
    }
}
