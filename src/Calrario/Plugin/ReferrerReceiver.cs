/*
 * Fetches the store's install referrer through the Install Referrer client: a saved value makes
 * Init return at once, and otherwise the listener, on an OK response, saves the referrer, sets it
 * as a Firebase user property and closes the connection.
 */
using Android.App;
using Com.Android.Installreferrer.Api;
using Velleza.Plugin.FireBase;

namespace Velleza.Plugin.InstallReferrer
{
    /// <summary>
    /// Reads once per install where the install came from (the store's install referrer) and
    /// gives it to Firebase as the user property install_referrer.
    /// </summary>
    public static class ReferrerReceiver
    {
        private const string _storageKey = "__installReferrer__";

        public static void Init()
        {
            // A referrer saved on an earlier launch skips the connection; a failed response saves
            // nothing, so the next Init tries again.
            if (Storage.Load<string>(_storageKey) != null)
                return;
            var client = InstallReferrerClient.NewBuilder(Application.Context).Build();
            client.StartConnection(new Listener(client));
        }

        private class Listener : Java.Lang.Object, IInstallReferrerStateListener
        {
            private readonly InstallReferrerClient _client;

            public Listener(InstallReferrerClient client)
            {
                _client = client;
            }

            public void OnInstallReferrerSetupFinished(int responseCode)
            {
                if (responseCode == InstallReferrerClient.InstallReferrerResponse.Ok)
                {
                    string referrer = _client.InstallReferrer.InstallReferrer;
                    Storage.Save(_storageKey, referrer);
                    FireBaseHelper.SetUserProperty("install_referrer", referrer);
                }
                // Closed whatever the response code was, so the client does not stay connected.
                _client.EndConnection();
            }

            public void OnInstallReferrerServiceDisconnected()
            {
            }
        }
    }
}
