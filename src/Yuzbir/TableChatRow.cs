/*
 * Renders one table chat entry as font markup built from a row record, colors the nick by player
 * and gives game log lines their own gray italic style.
 */
using Velleza;

namespace Yuzbir
{
    public class TableChatRow : HtmlLabel
    {
        public Dynamic Row { get; set; }
        public string FaceNick { get; set; }
        public string FaceMessage { get; set; }
        public string FontSize { get; set; }
        public string NickColors { get; set; }

        public override void Init()
        {
            base.Init();
            object nick = Row["Nick"];
            bool isLog = Row["IsGameLog"].ToBool();
            object message = Row["Message"];
            int playerIndex = Row["PlayerIndex"].ToInt();
            // NickColors is a comma-separated list that is indexed by player modulo its length;
            // with three colors, player 4 gets the second color.
            string[] nc = NickColors != null ? NickColors.Split(',') : new string[] { "#fff" };
            string nickColor = nc.Length > 0 ? nc[playerIndex % nc.Length] : "#fff";
            // The ampersand is escaped first so that the entities added by the later replacements
            // are not escaped a second time.
            message = (message as string)
                .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            nick = (nick as string)
                .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

            // Log lines show both the nick and the message in gray with no colon after the nick.
            if (isLog)
            {
                nickColor = "#C1C1C1";
                string messageColor = "#C1C1C1";
                SkewX = -15f;//italik gifler için
                Text =
                    string.Format("<Font Color=\"{0}\" Face=\"{1}\" Size=\"{2}\">{3}  </Font>", nickColor, FaceNick, FontSize, nick) +
                    string.Format("<Font Color=\"{0}\" Face=\"{1}\" Size=\"{2}\">{3}</Font> ", messageColor, FaceMessage, FontSize, message);
            }
            else
            {
                // In normal lines only the nick gets a player color, and the message keeps the
                // label's default color.
                Text =
                    string.Format("<Font Color=\"{0}\" Face=\"{1}\" Size=\"{2}\">{3}: </Font>", nickColor, FaceNick, FontSize, nick) +
                    string.Format("<Font Face=\"{0}\" Size=\"{1}\">{2} </Font> ", FaceMessage, FontSize, message);
            }
        }
    }
}
