/*
 * Plain holder for three integer play-now filter values and a do-not-show flag; the constructor
 * takes Multiplied first, then Coupled and Assisted, all defaulting to zero.
 */
namespace Yuzbir.Dialogs
{
    public class PlayNowModel
    {
        public bool DontShowAgain;
        public int Coupled { get; set; }
        public int Assisted { get; set; }
        public int Multiplied { get; set; }
        public PlayNowModel(int multiplied = 0, int coupled = 0, int assisted = 0, bool dontShowAgain = false)
        {
            Coupled = coupled;
            Assisted = assisted;
            Multiplied = multiplied;
            DontShowAgain = dontShowAgain;
        }
    }
}
