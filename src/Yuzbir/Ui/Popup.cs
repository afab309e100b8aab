using Calrario;
using Calrario.Model;
using Velleza;
using Yuzbir.Dialogs;

namespace Yuzbir.Ui
{
    /// <summary>
    /// A plain panel over the scene (level up, rate); a control in it closes it (Dialog.Close).
    /// Its static methods are what layout events call to open panels, play animations and reach
    /// the controller.
    /// </summary>
    public class Popup : Dialog, IBindingContext
    {
        public Binding Me = new Binding(GlobalModel.ME, "ME");

        /// <summary>
        /// Adds the layout to the stage; the numbers are its Script.Arg(0) and Script.Arg(1).
        /// </summary>
        public static void Open(string layout, int arg0 = 0, int arg1 = 0)
        {
            var sprite = XmlLoader.loadFromAsset(layout, arg0, arg1);
            if (sprite != null)
                Stage2D.I.AddChild(sprite);
        }

        public static void Animate(string animation)
        {
            Stage2D.I.Animation = animation;
        }

        public static void ClaimLevelUpBonus()
        {
            (CalrarioController.instance as YuzbirController).ClaimLevelUpBonus();
        }

        /// <summary>
        /// Sits down at the table of an invite (notification parameters with Loc "lobby/table").
        /// </summary>
        public static int JoinInvite(Dynamic invite)
        {
            return G.Join(null, null, invite.ToString("Loc"));
        }
    }
}
