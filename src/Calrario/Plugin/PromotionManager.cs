using System.Collections.Generic;
using Calrario;
using Calrario.Model;
using Calrario.Module;

namespace Velleza.Plugin.Billing
{
    /// <summary>
    /// Promotions: store promo codes redeemed outside the game, and offers a push notification
    /// brings.
    /// </summary>
    public static class PromotionManager
    {
        /// <summary>
        /// Whenever the game comes back to the front with a player logged in, purchases made
        /// meanwhile in the store (e.g. a redeemed promo code) are credited.
        /// </summary>
        public static void Setup()
        {
            GameActivity.ResumeEvent += () =>
            {
                if (GlobalModel.ME != null)
                    BuyModule.Initialize();
            };
        }

        /// <summary>
        /// Tracks the opened notification; one that names an offer ("offer") brings the offers up.
        /// </summary>
        public static void HandleNotificationOpened(Dictionary<string, object> data)
        {
            Analytics.Singleton.TrackOpenPushNotification(true);
            if (data != null && data.ContainsKey("offer"))
                OfferModule.Refresh(true);
        }
    }
}
