using Velleza;
using Calrario.Model;
using Calrario.Net;

namespace Calrario.Module
{
    public static class BuyModule
    {
        private static bool _running;

        /// <summary>
        /// Runs the billing queue for purchases the store holds but the game has not used up: each
        /// is credited by the server, then consumed. Calls while a run goes on are dropped.
        /// </summary>
        public static async void Initialize()
        {
            if (_running)
                return;
            _running = true;
            var response = await Billing.GetPurchases();
            foreach (var purchase in response.Purchases ?? new Billing.Purchase[0])
            {
                var answer = await Api.VerifyPurchase(purchase);
                if (answer == null)
                    continue;
                await Billing.ConsumePurchase(purchase);
                Analytics.Singleton.TrackPurchase(purchase, JsonModel.Deserialize<ProductBaseModel>(answer["product"]), answer.ToLong("transaction"));
            }
            _running = false;
        }
    }
}
