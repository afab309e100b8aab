/*
 * Tracks game-network errors for a reconnect panel. A change on the trigger-tagged ErrorCode opens
 * the panel, or, for a killed network, either keeps it in recovery or marks it failed. Reconnect
 * counts attempts, and any change of the ME-tagged binding closes the panel and clears the
 * recovery state.
 */
using Velleza;
using Calrario.Model;

namespace Calrario.Module
{
    public class GameNetworkErrorModule : Group2D, IBindingContext
    {
        public const string TriggerTag = "GameNetworkErrorModule:Trigger";
        public Binding ErrorCode = new Binding(0, TriggerTag);
        public Binding Error = new Binding(null);
        public Binding Me = new Binding(null, "ME");

        public int TotalReconnectAttempt = 1;
        private int _reconnectattempt = 0;
        private bool _tryingToRecover = false;
        
        public GameNetworkErrorModule()
        {
            ErrorCode.OnChange = (sprite, value, oldValue) =>
            {
                var code = (LoginError)TypeExtensions.ToInt(value);
                if (code == LoginError.NetworkKilled)
                {
                    // With TotalReconnectAttempt 1, a kill after one Reconnect gives 1 < 1, which
                    // is false, so it fails. A kill before any other error also fails, since no
                    // recovery has started.
                    if (_tryingToRecover && _reconnectattempt < TotalReconnectAttempt)
                    {
                        Error.Value = (int) LoginError.NetworkKilled;
                    }
                    else
                    {
                        Error.Value = (int) LoginError.NoResponse;
                        Stage2D.I.Animation = "GameNetworkError:Failed";
                    }
                }
                else
                {
                    Stage2D.I.Animation = "GameNetworkError:Open";
                    Error.Value = (int) value;
                    _tryingToRecover = true;
                }
                return true;
            };

            Me.OnChange = (sprite, value, oldValue) =>
            {
                Stage2D.I.Animation = "GameNetworkError:Close";
                _reconnectattempt = 0;
                _tryingToRecover = false;
                return true;
            };

        }

        /// <summary>
        /// Each call counts one attempt, and the shown error becomes GameserverDisconnected while
        /// the new connection starts.
        /// </summary>
        public void Reconnect()
        {
            Calrario.Net.GameNetwork.start();
            _reconnectattempt++;
            Error.Value = (int) LoginError.GameserverDisconnected;
        }
    }
}
