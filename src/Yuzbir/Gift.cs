/*
 * Shows a gift picture chosen by id: setting a different Id rebuilds the source, where -1 picks a
 * local buy-gift asset and any other id picks a remote image.
 */
using Velleza;

namespace Yuzbir
{
    public class Gift : Image
    {
        long _id;
        public long Id
        {
            get { return _id; }
            set
            {
                if (value != _id)
                {
                    _id = value;
                    RebuildSrc();
                }
            }
        }

        void RebuildSrc()
        {
            Src = Id == -1 ? "table/btn-buy-gift" : string.Format("http://test.example/html/static/gift/g{0}-large.png", Id);
        }
    }
}
