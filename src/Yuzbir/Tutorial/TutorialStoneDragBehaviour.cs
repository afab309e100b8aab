/*
 * Moves its parent TutorialStone with the pointer on each update while attached; the stone removes
 * it on release.
 */
using Android.Views;
using Velleza;
using Yuzbir.Model;
using Stage2D = Velleza.Stage2D;

namespace Yuzbir.Tutorial
{
    public class TutorialStoneDragBehaviour : Behaviour
    {
        private float _startX;
        private float _startY;
        private TutorialStone stone;

        public override void Init()
        {
            base.Init();
            // Parent must be a TutorialStone; the stone's own position is kept as the start.
            stone = Parent as TutorialStone;
            _startX = stone.X;
            _startY = stone.Y;
        }

        public override bool Update(float time)
        {
            var x = Stage2D.I.pointerX;
            var y = Stage2D.I.pointerY;
            if (x != _startX || y != _startY)
            {
                stone.MoveTo(x, y);
            }
            return true;
        }
    }
}
