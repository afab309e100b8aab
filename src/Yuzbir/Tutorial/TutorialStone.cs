/*
 * A draggable tutorial tile. Pressing it turns it face up if it is turned, lifts it to the top and
 * starts a drag behaviour that moves it with the pointer. Releasing it ends the drag and advances
 * the tutorial scene one step.
 */
using Android.Content;
using Android.Graphics;
using Velleza;
using OpenTK.Input;
using Yuzbir.Model;
using Stage2D = Velleza.Stage2D;

namespace Yuzbir.Tutorial
{
    public class TutorialStone : Image
    {
        public const int WIDTH = 92;
        public const int HEIGHT = 126;
        private int _no = -1;

        public TutorialStone()
        {
            OnPointerDown += PointerDownHandler;
            OnPointerUp += PointerUpHandler;
        }
        /// <summary>
        /// Assumes the current scene is a TutorialScene. Any release advances the step, wherever
        /// the stone is dropped.
        /// </summary>
        private void PointerUpHandler(Sprite2D sprite)
        {
            RemoveBehaviour<TutorialStoneDragBehaviour>();
            (Scene2D.currentScene as  TutorialScene).ProcessStep();
        }

        float _startX;
        float _startY;

        private void PointerDownHandler(Sprite2D sprite)
        {
            _startX = Stage2D.I.pointerX;
            _startY = Stage2D.I.pointerY;
            if (Turned)
            {
                TurnStone();
            }

            StayOnTop = true;
            (Scene2D.currentScene as TutorialScene).Animation = "Guide:Complete";
            AddBehaviour(new TutorialStoneDragBehaviour());
        }


        public int No
        {
            get => _no;
            set
            {
                if (_no != value)
                {
                    _no = value;
                    // A turned stone keeps image "s53" whatever its number; an unturned stone with
                    // No 7 loads "s7".
                    int imageNo = Turned ? 53 : value;
                    Src = $"s{imageNo}";
                }
            }
        }

        public bool Turned { get; set; }

        public void TurnStone()
        {
            Turned = !Turned;
            int imageNo = No != 53 ? No : 53;
            Src = Turned ? "s53" : $"s{imageNo}";
        }

        public void MoveTo(float x, float y)
        {
            // Pointer movement since the last call, converted from screen pixels to design units:
            // at scale 2, a 40 px move shifts X by 20.
            var dx = (x - _startX) / Stage2D.I.scaleFactor;
            var dy = (y - _startY) / Stage2D.I.scaleFactor;
            X += dx;
            Y += dy;
            _startX = x;
            _startY = y;
        }

    }
}
