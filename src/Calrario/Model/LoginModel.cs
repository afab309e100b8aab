using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// Results of a login and of the game connection; the numbers are what the servers send and
    /// what the "Connection:" animations are named after.
    /// </summary>
    public enum LoginError
    {
        Success, NoResponse, Banned, OldVersion, GameserverDisconnected, NetworkKilled, GameserverDc, GameserverClosed
    }

    public class LoginType
    {
        public static readonly LoginType Guest = new LoginType("Guest");
        public static readonly LoginType Facebook = new LoginType("Facebook");
        public static readonly LoginType Apple = new LoginType("Apple");

        private readonly string _name;

        private LoginType(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// The type of a ToString() value, or null.
        /// </summary>
        internal static LoginType Parse(string name)
        {
            return name == "Guest" ? Guest : name == "Facebook" ? Facebook : name == "Apple" ? Apple : null;
        }
    }

    /// <summary>
    /// The API's answer to a login.
    /// </summary>
    public class LoginModel : JsonModel
    {
        public LoginError ErrorCode;
        /// <summary>
        /// Seconds a banned player stays banned.
        /// </summary>
        public long BanDuration;
        /// <summary>
        /// 0 until the player has accepted the privacy agreement.
        /// </summary>
        public int Privacy;
        /// <summary>
        /// The newest client build on offer.
        /// </summary>
        public int AvailableVersion;

        public override void Deserialize(object json)
        {
            ErrorCode = (LoginError)json.ToInt("errorCode");
            BanDuration = json.ToLong("banDuration");
            Privacy = json.ToInt("privacy");
            AvailableVersion = json.ToInt("availableVersion");
        }
    }

    public class AgreementModel : JsonModel
    {
        public bool Accepted;

        public override void Deserialize(object json)
        {
            Accepted = json.ToBool("accepted");
        }
    }
}
