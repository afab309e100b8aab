/*
 * Sets up the create-table dialog from lobby parameters and saved preferences, then sends the
 * chosen bet, hand count and option flags to the server. Init loads the saved flags into the
 * static TableFlags state and sets the bet from the last slider ratio. Accept reads that same
 * state back through GetFlags and stores the flags and slider ratio for the next time the dialog
 * opens.
 */
using Calrario.Net;
using Velleza;
using System;


namespace Yuzbir
{
    public class CreateTable : Group2D, IBindingContext
    {
        string _lobbyId;
        public Binding Flags = new Binding();
        public Binding Bet = new Binding();
        public Binding MinBet = new Binding();
        public Binding MaxBet = new Binding();
        public Binding MinHand = new Binding();
        public Binding Hand = new Binding();
        public Binding MaxHand = new Binding();
        public ScrollBar SCROLLBAR;
        public string HandCountXml;
        public Sprite2D HandCountContainer;
        /// <summary>
        /// Static, so every instance shares it, and each Init that has a container and XML path
        /// replaces it.
        /// </summary>
        public static ListBinding HandCountListBinding;

        public override void Init()
        {
            _lobbyId = Calrario.Model.GlobalModel.lobbyId;
            TableFlags.Init(Calrario.Model.UserPreferences.LastTableFlags);
            Flags.Value = typeof(TableFlags);
            long minBet = Calrario.Model.GlobalModel.lobbyParams.ToLong("minBet");
            MinBet.Value = minBet;
            long maxBet = Calrario.Model.GlobalModel.lobbyParams.ToLong("maxBet");
            MaxBet.Value = maxBet;
            // The bet is placed at the saved fraction of the lobby range; with minBet 100, maxBet
            // 1100 and a percent of 0.5, the bet is 600.
            Bet.Value = (long)(minBet + (maxBet - minBet) * Calrario.Model.UserPreferences.LastTablePercent);
            int minHand = Calrario.Model.GlobalModel.lobbyParams.ToInt("minTablePlayCount");
            int maxHand = Calrario.Model.GlobalModel.lobbyParams.ToInt("tablePlayCount");
            // A minTablePlayCount of zero or less falls back to tablePlayCount, so the minimum and
            // the starting hand count both equal the maximum.
            MinHand.Value = Hand.Value = minHand > 0 ? minHand : maxHand;
            MaxHand.Value = maxHand;

            if (HandCountContainer != null && HandCountXml != null)
            {
                HandCountListBinding = new ListBinding() { Container = HandCountContainer, XmlPath = HandCountXml };
                HandCountListBinding.Value = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            }
        }

        public void ShowNotification(int handCount)
        {
            int minHand = Calrario.Model.GlobalModel.lobbyParams.ToInt("minTablePlayCount");
            int maxHand = Calrario.Model.GlobalModel.lobbyParams.ToInt("tablePlayCount");
            Velleza.Dynamic data = new Velleza.Dynamic
            {
                ["Name"] = Calrario.Model.GlobalModel.lobbyName,
                ["Count"] = (minHand > handCount ? minHand : maxHand)
            };
            // A hand count below the lobby minimum shows notification 302 with the minimum count;
            // any other count shows 303 with the maximum count.
            Calrario.Notification.Singleton.ShowCustom(data, (minHand > handCount ? 302 : 303));
        }

        /// <summary>
        /// Packs the options as Coupled = 1, Assisted = 2, Multiplied = 4, the same layout
        /// TableFlags.Init unpacks.
        /// </summary>
        public int GetFlags()
        {
            int flags = 0;
            if (TableFlags.Coupled) { flags |= 1; }
            if (TableFlags.Assisted) { flags |= 2; }
            if (TableFlags.Multiplied) { flags |= 4; }
            return flags;
        }

        public void Accept()
        {
            int flags = GetFlags();
            GameNetwork.sendCreateTable(_lobbyId, new Dynamic
                {
                    { "bet", Bet.Value },
                    { "tpc", Hand.Value },
                    { "fl",  flags},
                });

            // KAYIT
            Calrario.Model.UserPreferences.LastTableFlags = GetFlags();
            // Without a scrollbar the earlier saved percentage stays unchanged.
            if (SCROLLBAR != null)
            {
                Calrario.Model.UserPreferences.LastTablePercent = SCROLLBAR.Ratio;
            }
        }
    }
}
