using System.Collections.Generic;
using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// Bonus ids the game server uses.
    /// </summary>
    public static class BonusType
    {
        public const string Daily = "daily";
    }

    /// <summary>
    /// What a bonus gives when claimed.
    /// </summary>
    public class BonusClaimInfo : JsonModel
    {
        public long Money;

        public override void Deserialize(object json)
        {
            Money = json.ToLong("money");
        }
    }

    /// <summary>
    /// The bonuses the game server last announced, by bonus id.
    /// </summary>
    public static class BonusModel
    {
        internal static readonly Dictionary<string, BonusClaimInfo> Claims = new Dictionary<string, BonusClaimInfo>();

        /// <summary>
        /// Null when the server has announced no such bonus.
        /// </summary>
        public static BonusClaimInfo GetBonusClaimInfo(string bonusId)
        {
            return Claims.TryGetValue(bonusId, out var info) ? info : null;
        }
    }
}
