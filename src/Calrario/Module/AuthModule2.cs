/*
 * Drives the login screen. It starts a login of the chosen type and reports a failure through the
 * Error binding and a screen animation. On success it runs a queue of post-login steps (privacy
 * consent, new-version prompt, game connection) one at a time, and each later step runs only when
 * the UI calls Proceed. Privacy consent is kept in Storage through PrivacyStatus, so Init shows
 * the privacy screen until an acceptance has been saved.
 */
using System;
using System.Collections.Generic;
using Velleza;
using Calrario.Model;
using Calrario.Net;
using Velleza.Plugin.FireBase;

namespace Calrario.Module
{
    public class AuthModule2 : Group2D, IBindingContext
    {
        /// <summary>
        /// Comma-separated permission list, split into an array on each Login. The field is static,
        /// so SetFbPermissions changes it for every later login of every instance.
        /// </summary>
        private static string _fbPermissions = "public_profile,user_friends,user_gender";
        public Binding AppleLoginAvailable = new Binding(false);

        private LoginModel _response;
        /// <summary>
        /// Copied from any login response, success or failure. It keeps its last value when no
        /// response comes.
        /// </summary>
        public long BanDuration = 0;
        private const string _privacyStatus = "__privacyStatus__";
        public string LogoutPath = "layout/scenes/login/scene.xml";
        public Binding Error = new Binding(null);
        /// <summary>
        /// 0 while no consent has been stored, as set in Init. PrivacyStep sets it to 1, which
        /// makes PrivacyStepAccept also advance the step queue.
        /// </summary>
        public Binding IsPrivacyEverAccepted = new Binding(0);

        /// <summary>
        /// Queue of pending post-login steps, run front first. Each successful login replaces the
        /// entries; Proceed removes them.
        /// </summary>
        private List<Action> Steps = new List<Action>();

        public static void SetFbPermissions(string permissions)
        {
            _fbPermissions = permissions;
        }

        override public void Init()
        {
            if (PrivacyStatus == 0)
            {
                IsPrivacyEverAccepted.Value = PrivacyStatus;
                Stage2D.I.Animation = "Auth:Privacy";
            }
            // After a logout made to reconnect, the last login is repeated at once.
            if (Calrario.Net.Auth.Reconnecting)
            {
                Calrario.Net.Auth.Reconnecting = false;
                Reconnect();
            }
        }

        #region LOGIN

        /// <summary>
        /// The result arrives in the callback, and a null response is treated as
        /// LoginError.NoResponse. Both branches then record the login type and the outcome in
        /// analytics, as "Success" or "Fail " plus the error name.
        /// </summary>
        public async void Login(LoginType type)
        {
            Stage2D.I.Animation = "Auth:OnLogin";
            Calrario.Net.Auth.Login(type, delegate (LoginModel response)
            {
                var hasResponse = response != null;
                var loginError = hasResponse ? response.ErrorCode : LoginError.NoResponse;
                _response = response;
                if (hasResponse)
                    BanDuration = response.BanDuration;
                var result = loginError == LoginError.Success ? "Success" : "Fail " + loginError.ToString();
                if (loginError == LoginError.Success)
                {
                    // Any running game connection is stopped before this session's steps start it
                    // again in ConnectToGameStep.
                    Calrario.Net.GameNetwork.I?.kill();
                    // Steps are queued in a fixed order: privacy, then version prompt, then
                    // connect, so the connection starts only after the earlier screens call
                    // Proceed. Steps left from an earlier login are dropped first.
                    Steps.Clear();
                    if (response.Privacy < 1)
                        Steps.Add(PrivacyStep);
                    // The new-version prompt is only queued; login still goes on to the connect
                    // step after Proceed.
                    if (GameInfo.Build < response.AvailableVersion)
                        Steps.Add(NewVersionStep);
                    Steps.Add(ConnectToGameStep);
                    Proceed();
                }
                else
                {
                    // OldVersion and Banned get their own screens; every other failure shares
                    // Auth:OnError.
                    Stage2D.I.Animation = loginError == LoginError.OldVersion ? "Auth:OldVersion" : loginError == LoginError.Banned ? "Auth:Banned":"Auth:OnError";
                    Error.Value = (int) loginError;
                }
                FireBaseHelper.SetUserProperty("user_login_type",type.ToString());
                Analytics.Singleton.TrackLogin(type, result, response);
            },_fbPermissions.Split(","));
        }

        public void GuestLogin()
        {
            Login(LoginType.Guest);
        }

        public void FacebookLogin()
        {
            Login(LoginType.Facebook);
        }

        public void AppleLogin()
        {
            Login(LoginType.Apple);
        }

        public void Logout()
        {
            Calrario.Net.Auth.Logout(LogoutPath, true);
        }

        public void Reconnect()
        {
            // Does nothing when no earlier login type was stored.
            if (UserPreferences.LastLoginType == default) return;
            Login(UserPreferences.LastLoginType);
        }

        #endregion

        #region NAVIGATION

        /// <summary>
        /// Call only with a step queued, because indexing an empty list throws. The step is removed
        /// before it runs, so a step that calls Proceed itself moves on to the next one.
        /// </summary>
        public void Proceed()
        {
            var nextStep = Steps[0];
            Steps.RemoveAt(0);
            nextStep();
        }

        private async void PrivacyStep()
        {
            IsPrivacyEverAccepted.Value = 1;
            Stage2D.I.Animation = "Auth:Privacy";
        }

        private void NewVersionStep()
        {
            Stage2D.I.Animation = "Auth:NewVersion";
        }

        private void ConnectToGameStep()
        {
            // Without game network parameters nothing is started.
            if (GlobalModel.gameNetworkParams == null) return;
            Velleza.Timer.delay(() =>
            {
                Calrario.Net.GameNetwork.start();
            }, 500);
        }

        /// <summary>
        /// Proceed runs before the agreement request, so the next step does not wait for it. On the
        /// first-launch screen from Init the flag is 0, so acceptance is only stored.
        /// </summary>
        public async void PrivacyStepAccept()
        {
            if((int) IsPrivacyEverAccepted.Value == 1)
                Proceed();
            await Api.AcceptAgreement<AgreementModel>();
            PrivacyStatus = 1;
        }

        #endregion

        #region PRIVATE & UTILITIES

        public int PrivacyStatus
        {
            // Stored persistently under a fixed key. It reads 0 when nothing was saved and 1 once
            // accepted.
            get => Storage.Load(_privacyStatus, 0);
            set => Storage.Save(_privacyStatus, value);
        }

        #endregion

    }
}
