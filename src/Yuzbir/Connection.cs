/*
 * Shows and hides a connection-error dialog. Open resolves the error code and replaces any open
 * dialog unless the code is GameserverDc. It then shows a new dialog and sets its bindings and
 * state animation. Close plays the closing animation unless the shown dialog holds GameserverDc or
 * GameserverClosed.
 */
using System;
using Velleza;
using Calrario.Model;
using Calrario.Net;

namespace Yuzbir
{
    public class Connection : Group2D, IBindingContext
    {
        public Binding Type = new Binding(null);
        public Binding BanDuration = new Binding(null);

        public static void Open(LoginError error, string xmlError = null, long banDuration = 0)
        {
            // A code given as text overrides the error argument.
            if (xmlError != null)
                error = (LoginError) TypeExtensions.ToInt(xmlError);
            if (error != LoginError.GameserverDc)
            {
                Dialogs.Dialog.Close<Connection>();
            }

            var connection = Dialogs.Dialog.Show<Connection>("layout/connection.xml");
            Stage2D.I.Animation = "Connection:Opened";
            connection?.SetError(error, banDuration);
        }

        public static void Close()
        {
            var connection = Stage2D.I.GetChild<Connection>();
            var type = connection?.Type.Value.ToInt();
            // With no dialog open, type is null and the close animation still plays.
            if (type == (int) LoginError.GameserverDc || type == (int) LoginError.GameserverClosed) return;
            Stage2D.I.Animation = "Connection:Close";
        }

        [Obsolete("AuthModule icerisinde reconnect kullanilir.")]
        public void Reconnect()
        {
            Close();
            // AuthModule2.Init reads this flag after the logout and repeats the last login.
            Auth.Reconnecting = true;
            Auth.Logout("layout/login.scene.xml", false);
        }

        private readonly StateManager<string> _connectionStateManager = new StateManager<string>();

        private void SetError(LoginError error, long banDuration)
        {
            Type.Value = (int) error;
            BanDuration.Value = banDuration;
            if (Scene2D.currentScene is LoginScene)
                Stage2D.I.Animation = "Login:Error";
            // The state name carries the numeric code, so each error code selects its own dialog
            // state.
            _connectionStateManager.Add("Connection:" + ((int) error).ToString());
            Animation = _connectionStateManager.End();
        }
        
        public static void RedirectToStore()
        {
            Device.OpenStoreUrl("com.wellevexgames.yuzbirextra");
        }
    }
}
