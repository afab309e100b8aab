/*
 * Base for panels kept as children of Stage2D, found, shown or closed by type; Show reuses an
 * existing panel of that type instead of loading a second one, and a press on the panel itself,
 * not a child, closes it.
 */
using Velleza;

namespace Yuzbir.Dialogs
{
    public class Dialog : Group2D
    {
        public Dialog()
        {
            OnPointerDown += (sprite) =>
            {
                if (sprite == this)
                {
                    Close();
                }
            };
        }
        public static T Find<T>() where T : Sprite2D
        {
            return Stage2D.I.GetChild<T>();
        }
        public static T Show<T>(string layout) where T : Sprite2D
        {
            var dialog = Find<T>();
            if (dialog == null)
            {
                // Returns null when the layout yields nothing, and then nothing is added to the
                // stage.
                dialog = XmlLoader.loadFromAsset<T>(layout);
                if (dialog != null)
                {
                    Stage2D.I.AddChild(dialog);
                }
            }
            else
            {
                dialog.Parent.BringToTop(dialog);
            }
            return dialog;
        }
        public static void Close<T>() where T : Sprite2D
        {
            var dialog = Find<T>();
            if (dialog != null)
            {
                dialog.RemoveSelf();
            }
        }
        public void Close() => RemoveSelf();
    }
}
