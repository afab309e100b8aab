/*
 * Shows in-game notifications on top of the base Notification class. Most overrides let the base
 * build NotificationParams and then call OpenNotification. OpenNotification sets the
 * "Notification:Close" animation on the current scene and, 50 ms later, loads the notification
 * layout with those params. Errors are limited to a fixed set of type codes. Friend and invite
 * notices appear only in the lobby scene, and invites also need the GameInvite preference.
 * Information notices use a separate layout added to the stage.
 */
using System;
using System.Linq;
using Velleza;
using Calrario.Module;
using Calrario.Model;

namespace Yuzbir
{
    public class YuzbirNotification : Calrario.Notification
    {
        /// <summary>
        /// Goes through the shared Singleton, so callers need no instance.
        /// </summary>
        public static void OpenCustom(int logCode)
        {
            Singleton.ShowCustom(logCode);
        }

        public override void ShowCustom(Dynamic props, int logCode)
        {
            NotificationParams = new Dynamic()
            {
                { "Type", logCode }
            };
            if (props != null)
            {
                // The "Nick" field takes its value from the props' "Gift" entry. The full props
                // are also passed on as "Params".
                NotificationParams.Add("Nick", props.ToString("Gift"));
                NotificationParams.Add("Params", props);
            }

            OpenNotification(NotificationParams);
        }

        public override void ShowCustom(int logCode)
        {
            NotificationParams = new Dynamic()
            {
                { "Type", logCode }
            };
            OpenNotification(NotificationParams);
        }

        public override void ShowError(Dynamic props)
        {
            // Any error type outside this list is dropped without a notification.
            int[] types = { 1, 3, 9, 100, 101, 102 };
            if (!types.Contains(props.ToInt("Type"))) return;
            base.ShowError(props);
            // Relies on base.ShowError having filled NotificationParams.
            OpenNotification(NotificationParams);
        }

        public override void ShowFriend(Dynamic props, object obj)
        {
            if (!(Scene2D.currentScene is LobbyScene))
                return;

            base.ShowFriend(props, obj);
            OpenNotification(NotificationParams);
        }

        public override void ShowInvite(object obj)
        {
            if (!(Scene2D.currentScene is LobbyScene) || !UserPreferences.GameInvite)
                return;

            base.ShowInvite(obj);
            // Adds the inviter's "tpc" and "fl" values to the params built by the base class.
            NotificationParams["PlayCount"] = obj.ToInt("tpc");
            NotificationParams["Flags"] = obj.ToInt("fl");
            OpenNotification(NotificationParams);
        }

        public override void ShowAchivements(Dynamic badge)
        {
            base.ShowAchivements(badge);
            OpenNotification(NotificationParams);
        }

        public override void ShowInformation(Dynamic props)
        {
            base.ShowInformation(props);
            // Keeps a local copy of the reference so the delayed callback uses this call's params,
            // even if NotificationParams is replaced within the 50 ms.
            Dynamic param = NotificationParams;

            Stage2D.I.Animation = "Information:Close";

            Timer.delay(() =>
            {
                NotificationModule notification = XmlLoader.loadFromAsset<NotificationModule>("layout/information.xml");
                notification.SetInfo(param);
                Stage2D.I.AddChild(notification);
            }, 50);
        }

        private void OpenNotification(Dynamic param)
        {
            // When no params were built, nothing is shown and the animation is left unchanged.
            if (param == null) return;
            Scene2D.currentScene.Animation = "Notification:Close";

            Timer.delay(() =>
            {
                NotificationModule notification = XmlLoader.loadFromAsset<NotificationModule>("layout/notification.xml");
                notification.SetInfo(param);
                Scene2D.currentScene.AddChild(notification);
            }, 50);
        }
    }
}
