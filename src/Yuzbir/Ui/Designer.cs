/*
 * A hidden, non-interactive, full-screen overlay that draws a white grid at 40% opacity. Setting
 * GridSize to a new value invalidates the content, and RebuildContent then redraws the grid
 * through DoGrid.
 */
using Android.OS;
using Velleza;

namespace Yuzbir.Ui {
    public class Designer : Group2D {
        private int _gridSize = 10;

        public int GridSize {
            get {
                return this._gridSize;
            }
            set {
                if ((value != this._gridSize)) {
                    this._gridSize = value;
                    this.MarkContentInvalid();
                }
            }
        }

        public Designer() {
            this.FullScreen = true;
            this.Interactive = false;
            this.StayOnTop = true;
            this.Name = "DESIGNER";
            this.Alpha = 0.4f;
            this.Visible = false;
        }
        
        public void DoGrid() {
            base.Init();
            this.RemoveAllChildren();
            float naturalWidth = this.GetNaturalWidth();
            float naturalHeight = this.GetNaturalHeight();
            // Line counts come from integer division and the loops run to them inclusive, so a
            // 1280-wide area with GridSize 10 gets 129 vertical lines, at X 0 to 1280. GridSize
            // must be non-zero, since zero divides by zero.
            int verticalLineCount = ((int)naturalWidth / this.GridSize);
            int horizontalLineCount = ((int)naturalHeight / this.GridSize);
            for (int i = 0; (i <= verticalLineCount); i++) {
                // Each line is 2 units thick, runs the full length and is placed at the middle of
                // the other axis.
                Fill fill = new Fill() {
                    X = (i * this.GridSize),
                    Y = (naturalHeight / 2),
                    Height = naturalHeight,
                    Width = 2,
                    Color = 0xFFFFFFFF,
                };
                this.AddChild(fill);
            }
            for (int j = 0; (j <= horizontalLineCount); j++) {
                Fill fill2 = new Fill() {
                    Y = (j * this.GridSize),
                    X = (naturalWidth / 2),
                    Height = 2,
                    Width = naturalWidth,
                    Color = 0xFFFFFFFF,
                };
                this.AddChild(fill2);
            }
        }
        public override void RebuildContent() {
            base.RebuildContent();
            this.DoGrid();
        }
    }
}
