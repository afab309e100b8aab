using Velleza;
using Calrario.Model;

namespace Calrario
{
    /// <summary>
    /// Turns what happened into notification parameters (NotificationParams: Type, Nick, ...); a
    /// game derives it to show them and sets itself as Singleton.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Types of the notifications made here; errors keep the server's error type.
        /// </summary>
        public const int FriendType = 400, InviteType = 401, BadgeType = 402;

        public static Notification Singleton { get; set; } = new Notification();

        public Dynamic NotificationParams { get; set; }

        public virtual void ShowCustom(Dynamic props, int logCode)
        {
            NotificationParams = new Dynamic { ["Type"] = logCode, ["Params"] = props };
        }

        public virtual void ShowCustom(int logCode)
        {
            ShowCustom(null, logCode);
        }

        /// <summary>
        /// props: Type, Data, Nick.
        /// </summary>
        public virtual void ShowError(Dynamic props)
        {
            NotificationParams = props;
        }

        /// <summary>
        /// A friend's record changed (props: the changed properties, e.g. relation).
        /// </summary>
        public virtual void ShowFriend(Dynamic props, object friend)
        {
            var f = friend as FriendModel;
            NotificationParams = new Dynamic { ["Type"] = FriendType, ["Nick"] = f?.Name, ["PlayerId"] = f?.PlayerId, ["Params"] = props };
        }

        /// <summary>
        /// An invite to a table (name of who invites, loc "lobby/table", bet).
        /// </summary>
        public virtual void ShowInvite(object invite)
        {
            NotificationParams = new Dynamic { ["Type"] = InviteType, ["Nick"] = invite.ToString("name"), ["Loc"] = invite.ToString("loc"), ["Bet"] = invite.ToLong("bet") };
        }

        public virtual void ShowInformation(Dynamic props)
        {
            NotificationParams = props;
        }

        /// <summary>
        /// A badge earned (badge: name).
        /// </summary>
        public virtual void ShowAchivements(Dynamic badge)
        {
            NotificationParams = new Dynamic { ["Type"] = BadgeType, ["Params"] = badge };
        }
    }
}
