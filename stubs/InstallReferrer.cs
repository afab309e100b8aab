// Stands in for Google Play's Install Referrer library (Com.Android.Installreferrer.Api): the
// connection is made at once and the referrer is that of an install straight from the store.
using System;
using Android.Content;

namespace Com.Android.Installreferrer.Api
{
    public interface IInstallReferrerStateListener
    {
        void OnInstallReferrerSetupFinished(int responseCode);
        void OnInstallReferrerServiceDisconnected();
    }

    public class ReferrerDetails
    {
        public string InstallReferrer => "utm_source=google-play&utm_medium=organic";
    }

    public class InstallReferrerClient
    {
        public static class InstallReferrerResponse
        {
            public const int Ok = 0;
        }

        public class Builder
        {
            public InstallReferrerClient Build() { return new InstallReferrerClient(); }
        }

        public static Builder NewBuilder(Context context) { return new Builder(); }

        public void StartConnection(IInstallReferrerStateListener listener)
        {
            Console.WriteLine("[InstallReferrer] connect: ok");
            listener.OnInstallReferrerSetupFinished(InstallReferrerResponse.Ok);
        }

        public ReferrerDetails InstallReferrer { get; } = new ReferrerDetails();

        public void EndConnection() { }
    }
}
