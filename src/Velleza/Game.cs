namespace Velleza
{
    /// <summary>
    /// The game an activity runs (GameActivity.Game); a game derives it and starts itself in Start.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Called once, when the GL surface first exists and Device holds the screen size.
        /// </summary>
        public virtual void Start()
        {
        }
    }
}
