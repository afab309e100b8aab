using System.Collections.Generic;
using Velleza;

namespace Yuzbir
{
    /// <summary>
    /// The login screen (AuthModule2). The lobby list comes once the game server has taken the
    /// player; then the lobby opens.
    /// </summary>
    public class LoginScene : Scene2D, IBindingContext
    {
        public Binding LobbyList = new Binding(null, XmlConstants.TagLobbyListModuleLobbyList);

        public LoginScene()
        {
            LobbyList.OnChange = (sprite, list, old) =>
            {
                if (list is List<object> lobbies && lobbies.Count > 0 && currentScene == this)
                    GotoByLayout("layout/lobby.scene.xml");
                return null;
            };
        }
    }
}
