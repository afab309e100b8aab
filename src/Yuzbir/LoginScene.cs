using Velleza;

namespace Yuzbir
{
    /// <summary>
    /// The login screen (AuthModule2). The lobby list shows once the game server has taken the
    /// player (Scene:Loaded); picking a lobby joins it, and its table list opens the lobby.
    /// </summary>
    public class LoginScene : Scene2D, IBindingContext
    {
        public Binding LobbyList = new Binding(null, XmlConstants.TagLobbyListModuleLobbyList);
    }
}
