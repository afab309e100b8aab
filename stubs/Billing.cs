// Stands in for the Google Play Billing client (Android.BillingClient.Api). There is no store here:
// connecting succeeds, products are found with no price, nothing is owned, every purchase flow
// ends as cancelled by the user and a consume finds nothing to consume.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Android.BillingClient.Api
{
    public enum BillingResponseCode { Ok = 0, UserCancelled = 1, ItemNotOwned = 8 }

    public class BillingResult
    {
        public BillingResult(BillingResponseCode code) { ResponseCode = code; }
        public BillingResponseCode ResponseCode { get; }
    }

    public class BillingClient
    {
        public static class SkuType
        {
            public const string Inapp = "inapp";
        }

        Action<BillingResult, IList<Purchase>> listener;

        public static Builder NewBuilder(Context context) { return new Builder(); }

        public class Builder
        {
            Action<BillingResult, IList<Purchase>> listener;

            public Builder SetListener(Action<BillingResult, IList<Purchase>> listener)
            {
                this.listener = listener;
                return this;
            }

            public Builder EnablePendingPurchases() { return this; }
            public BillingClient Build() { return new BillingClient { listener = listener }; }
            public void Dispose() { }
        }

        /// <summary>
        /// The setup callback runs on the caller's thread before StartConnection returns, not later
        /// as with the Play Billing client. The disconnected callback is never called.
        /// </summary>
        public void StartConnection(Action<BillingResult> setupFinished, Action disconnected)
        {
            Console.WriteLine("[Billing] connect: ok");
            setupFinished(new BillingResult(BillingResponseCode.Ok));
        }

        public void EndConnection() { }
        public void Dispose() { }

        public Task<QuerySkuDetailsResult> QuerySkuDetailsAsync(SkuDetailsParams p)
        {
            Console.WriteLine($"[Billing] products {string.Join(", ", p.Skus)}");
            // Every requested id comes back as a product with empty price text and zero micros.
            // The store would return only the products it knows.
            var details = p.Skus.Select(sku => new SkuDetails { Sku = sku, Price = "", PriceCurrencyCode = "", Description = "" }).ToList();
            return Task.FromResult(new QuerySkuDetailsResult { Result = new BillingResult(BillingResponseCode.Ok), SkuDetails = details });
        }

        public PurchasesResult QueryPurchases(string skuType)
        {
            Console.WriteLine("[Billing] purchases: none");
            return new PurchasesResult { BillingResult = new BillingResult(BillingResponseCode.Ok), PurchasesList = new List<Purchase>() };
        }

        /// <summary>
        /// The flow opens and the user leaves it: the listener hears UserCancelled.
        /// </summary>
        public BillingResult LaunchBillingFlow(Activity activity, BillingFlowParams p)
        {
            // The listener hears the cancel before LaunchBillingFlow returns, not after a purchase
            // screen, and its purchase list is null.
            Console.WriteLine($"[Billing] purchase {p.Details.Sku}: cancelled");
            listener?.Invoke(new BillingResult(BillingResponseCode.UserCancelled), null);
            return new BillingResult(BillingResponseCode.Ok);
        }

        public Task<ConsumeResult> ConsumeAsync(ConsumeParams p)
        {
            Console.WriteLine($"[Billing] consume {p.Token}: not owned");
            // Any token, known or not, gives ItemNotOwned.
            return Task.FromResult(new ConsumeResult { BillingResult = new BillingResult(BillingResponseCode.ItemNotOwned) });
        }
    }

    public class Purchase
    {
        public IList<string> Skus { get; set; }
        public string PurchaseToken { get; set; }
        public string OriginalJson { get; set; }
        public string Signature { get; set; }
    }

    public class SkuDetails
    {
        public string Sku { get; set; }
        public string Price { get; set; }
        public string PriceCurrencyCode { get; set; }
        public string Description { get; set; }
        public long PriceAmountMicros { get; set; }
    }

    public class QuerySkuDetailsResult
    {
        public BillingResult Result { get; set; }
        public IList<SkuDetails> SkuDetails { get; set; }
    }

    public class PurchasesResult
    {
        public BillingResult BillingResult { get; set; }
        public IList<Purchase> PurchasesList { get; set; }
    }

    public class ConsumeResult
    {
        public BillingResult BillingResult { get; set; }
    }

    public class SkuDetailsParams
    {
        internal IList<string> Skus;
        public static SkuDetailsParams NewBuilder() { return new SkuDetailsParams(); }
        public SkuDetailsParams SetType(string skuType) { return this; }
        public SkuDetailsParams SetSkusList(IList<string> skus) { Skus = skus; return this; }
        public SkuDetailsParams Build() { return this; }
    }

    public class BillingFlowParams
    {
        internal SkuDetails Details;
        public static BillingFlowParams NewBuilder() { return new BillingFlowParams(); }
        public BillingFlowParams SetSkuDetails(SkuDetails details) { Details = details; return this; }
        public BillingFlowParams Build() { return this; }
    }

    public class ConsumeParams
    {
        internal string Token;
        public static ConsumeParams NewBuilder() { return new ConsumeParams(); }
        public ConsumeParams SetPurchaseToken(string token) { Token = token; return this; }
        public ConsumeParams Build() { return this; }
    }
}
