/*
 * Sprite holding an avatar id that starts at -1 and is pushed to AvatarId only when a different
 * value is set.
 */
using Velleza;

namespace Yuzbir
{
    public class Avatar : UISprite, IBindingContext
    {
        public long Id
        {
            get => _id;
            set
            {
                if (value == _id) return;
                _id = value;
                AvatarId.Value = value;
            }
        }

        private long _id = -1;
        public Binding AvatarId = new Binding(null);
    }
}
