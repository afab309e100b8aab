using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// The level the player had before a player update that brought experience, for the level bar
    /// to move from.
    /// </summary>
    public static class SummaryModel
    {
        public static int OldLevel;
        public static int OldPercent;
        /// <summary>
        /// The last update brought experience.
        /// </summary>
        public static bool Ready;

        public static void Setup(Dynamic oldPlayer, Dynamic player)
        {
            OldLevel = oldPlayer.ToInt("level");
            OldPercent = oldPlayer.ToInt("levelPercent");
            Ready = player.ToLong("xp") > oldPlayer.ToLong("xp");
        }
    }
}
