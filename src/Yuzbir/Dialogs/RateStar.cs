/*
 * Star-rating widget where the user drags across five stars to pick 0 to 5, and optional callbacks
 * show or hide rate buttons. Pressing on the widget starts tracking and releasing stops it; each
 * frame while tracking turns the pointer's x into a star count, and a changed count redraws the
 * stars. Later and MailTo record the final count in analytics.
 */
using System;
using Calrario;
using Calrario.Model;
using Velleza;

namespace Yuzbir.Dialogs
{
    public class RateStar : UISprite, IBindingContext
    {
        public string SRCStar;
        public string SRCStarBackground;
        public Action<Sprite2D> ShowRateButton;
        public Action<Sprite2D> HideRateButton;
        public Action<Sprite2D> ShowRateFirst;
        public Action<Sprite2D> HideRateFirst;
        public Action<Sprite2D> OnMessageSent;
        /// <summary>
        /// Starts at five while Init leaves every star hidden, so stars appear only once
        /// SetStarVisible runs.
        /// </summary>
        private int _count = 5;
        private readonly Image[] _stars = new Image[5];
        private bool _update = false;
        private const int GAP = 55;
        public override void Init()
        {
            OnPointerDown += PointerDownHandler;
            OnPointerUp += PointerUpHandler;
            for (int i = 0; i < 5; i++)
            {
                // Stars sit 110 units apart from x 55; each background is added before its star so
                // the star draws over it.
                _stars[i] = new Image
                {
                    Scale = 0.8f,
                    Src = SRCStar,
                    X = i * 110 + GAP,
                    Y = 50,
                    Interactive = false,
                    Visible = false
                };
                AddChild(new Image
                {
                    Scale = 0.8f,
                    Src = SRCStarBackground,
                    X = i * 110 + GAP,
                    Y = 50,
                    Interactive = false
                });
                AddChild(_stars[i]);
            }
        }
        public void SetStarVisible()
        {
            for (int i = 0; i < 5; ++i)
            {
                _stars[i].Visible = i < _count;
            }
            SetButtonVisible();
        }
        /// <summary>
        /// Zero stars shows only the rate-first prompt; one to four hide both the prompt and the
        /// rate button; exactly five hides the prompt and shows the rate button.
        /// </summary>
        private void SetButtonVisible()
        {
            if (_count < 1)
            {
                ShowRateFirst?.Invoke(this);
                return;
            }
            HideRateFirst?.Invoke(this);
            if (_count < 5)
            {
                HideRateButton?.Invoke(this);
            }
            else
            {
                ShowRateButton?.Invoke(this);
            }
        }
        public void Later()
        {
            Analytics.Singleton.TrackRateStars("Later", _count.ToString());
        }
        private void BeforeOpenMailTo()
        {
            Analytics.Singleton.TrackRateStars("Feedback", _count.ToString());
        }
        public void MailTo()
        {
            BeforeOpenMailTo();
            // The body is URL-encoded: the %0D%0A pairs are line breaks leaving room for the
            // user's text, followed by player id, star count, game name with spaces removed, and
            // platform.
            Device.OpenUrl("mailto:support@games.example?body=%0D%0A%0D%0A%0D%0A%0D%0A%0D%0A%0D%0A%0D%0A%0D%0A%0D%0A%0D%0AMy%20Player%20Id:%20" + GlobalModel.myId + "%0D%0AStars:%20" + _count + "%0D%0AGame:%20" + GameInfo.Name.Replace(" ", "") + "%0D%0APlatform:%20ANDROID", "android.intent.action.VIEW");
            // Handing the mail to the mail app counts as the feedback sent.
            OnMessageSent?.Invoke(this);
        }
        private void PointerUpHandler(Sprite2D sprite)
        {
            _update = false;
        }
        private void PointerDownHandler(Sprite2D sprite)
        {
            _update = sprite is RateStar;
        }
        public override void UpdateBehaviours(float time, bool isParentVisible)
        {
            if (_update)
            {
                // Maps local x to (x + 110) / 110, clamped to 0..5: x 0 gives 1, x 230 gives 3, x
                // -20 gives 0.
                var count = Math.Min(Math.Max(0, ((int)GlobalToLocal(Stage2D.I.pointerX).x + 110) / 110), 5);
                if (count != _count)
                {
                    _count = count;
                    SetStarVisible();
                }
            }
        }
    }
}
