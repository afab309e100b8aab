/*
 * Wraps Google Play Billing behind a serial request queue. Each public Task method enqueues a
 * Request, and only one runs at a time because _working stays set until that request's callback
 * reaches _Complete, which then starts the next. Every operation first awaits ConnectAsync, which
 * reuses a live BillingClient or builds a new one, and reports through the single _currentAction
 * slot, invoked on the game thread. A purchase finishes when OnPurchasesUpdated completes
 * _tcsPurchase, which MakePurchase awaits after launching the flow. Errors are folded into a
 * Response code rather than thrown to the caller.
 */
using Android.App;
using Android.BillingClient.Api;
using Android.Content;
using Android.Runtime;
using Velleza;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velleza
{
    [Android.Runtime.Preserve(AllMembers = true)]
    public static class Billing
    {
        /// <summary>
        /// Set from the moment a request starts until its _Complete runs, and read and written
        /// under the _requestQueue lock; while it is set, new requests only wait in the queue.
        /// </summary>
        private static bool _working = false;
        /// <summary>
        /// Holds the callback of the operation in flight; one slot is enough because the queue runs
        /// a single operation at a time, and Callback clears it after use.
        /// </summary>
        private static Action<Response> _currentAction;

        private static BillingClient _billingClient;
        private static BillingClient.Builder _billingClientBuilder;
        /// <summary>
        /// Set only by OnSetupFinished and cleared by Reset, so ConnectAsync can skip reconnecting
        /// while it holds.
        /// </summary>
        private static bool _isConnected;

        /// <summary>
        /// Completed by the purchase listener with the store result and purchase list; MakePurchase
        /// creates it right before launching the flow, and a disconnect or reconnect cancels it.
        /// </summary>
        static TaskCompletionSource<(BillingResult Item1, IList<Android.BillingClient.Api.Purchase> Item2)> _tcsPurchase;
        /// <summary>
        /// Completed with true or false when setup finishes or the service drops; once it holds
        /// true, ConnectAsync keeps handing back this same completed task.
        /// </summary>
        static TaskCompletionSource<bool> _tcsConnect;

        /// <summary>
        /// Creates a Request whose TaskCompletionSource is resolved by _Complete, appends it, and
        /// starts it at once when nothing is running; the returned task completes when the
        /// operation's response is delivered on the game thread.
        /// </summary>
        private static Task<Response> _MakeRequest(RequestType type, object data = null)
        {
            Request request = new Request {
                Type = type,
                Data = data,
                Source = new TaskCompletionSource<Response>()
            };

            // _ProcessQueue takes this same lock again on the same thread, which Monitor allows.
            lock (_requestQueue)
            {
                _requestQueue.Add(request);

                if (!_working)
                    _ProcessQueue();
            }

            return request.Source.Task;
        }

        /// <summary>
        /// Takes requests in FIFO order. Run executes inside the lock, so the synchronous start of
        /// each operation, up to its first await, also holds it.
        /// </summary>
        private static void _ProcessQueue()
        {
            lock (_requestQueue)
            {
                if (_working)
                    return;

                if (_requestQueue.Count > 0)
                {
                    var request = _requestQueue[0];
                    _requestQueue.RemoveAt(0);
                    _working = true;
                    request.Run();
                }
            }
        }

        /// <summary>
        /// These Task entry points only enqueue; the callback overloads further down are what a
        /// queued Request actually calls.
        /// </summary>
        public static Task<Response> GetProducts(params string[] productIds)
        {
            return _MakeRequest(RequestType.GetProducts, productIds);
        }

        public static Task<Response> GetPurchases()
        {
            return _MakeRequest(RequestType.GetPurchases);
        }

        public static Task<Response> MakePurchase(string productId)
        {
            return _MakeRequest(RequestType.MakePurchase, productId);
        }

        public static Task<Response> ConsumePurchase(Purchase purchase)
        {
            return _MakeRequest(RequestType.Consume, purchase);
        }

        /// <summary>
        /// Connects to the store at start-up. Results reach the game thread through
        /// Threading.RunOnGameThread, which feeds the queue given here.
        /// </summary>
        public static void Initialize(Activity activity, System.Collections.Concurrent.ConcurrentQueue<Action> gameThreadQueue)
        {
            // The returned task is not awaited here; each later operation awaits ConnectAsync
            // itself, so a slow or failed start is retried then.
            ConnectAsync();
        }



        /// <summary>
        /// Activity handed to LaunchBillingFlow, which needs one to show the purchase screen.
        /// </summary>
        private static Activity _activity { get { return GameActivity.I; } }
        private static Context _context { get { return Application.Context; } }

        /// <summary>
        /// ParseBillingResult maps store results only to Success, UserCancelled or Other.
        /// </summary>
        public enum ResponseCode
        {
            Success,
            UserCancelled,
            Other,
            BillingUnavailable,
            DeveloperError,
            ItemUnavailable,
            AppStoreUnavailable,
            PaymentNotAllowed,
            PaymentInvalid,
            InvalidProduct,
            ProductRequestFailed,
            RestoreFailed,
            ServiceUnavailable,
            AlreadyOwned,
            NotOwned
        }

        public class Product
        {
            public string Name;
            public string Description;
            public string ProductId;
            public string LocalizedPrice;
            public string CurrencyCode;
            /// <summary>
            /// Price in millionths of the currency unit, e.g. 1990000 for a price of 1.99.
            /// </summary>
            public long MicrosPrice;
        }


        public class Purchase
        {
            public string ProductId;
            /// <summary>
            /// JSON text with a "data" field holding the store's original purchase JSON and a
            /// "signature" field.
            /// </summary>
            public string Receipt;
            /// <summary>
            /// Purchase token; ConsumePurchase sends it back to the store.
            /// </summary>
            public string Token;
        }


        public class Response
        {
            public ResponseCode Code;
            public Product[] Products;
            public Purchase[] Purchases;

            public bool Success => Code == ResponseCode.Success;
        }

        /// <summary>
        /// Copies the slot into a local before clearing it, so the posted delegate still holds the
        /// callback after _currentAction is nulled or replaced.
        /// </summary>
        private static void Callback(Response response)
        {
            var cb = _currentAction;
            if (cb != null)
            {
                Velleza.Threading.RunOnGameThread(() => {
                    cb?.Invoke(response);
                });
            }
            _currentAction = null;
        }

        /// <summary>
        /// Returns the existing completed task when already connected; otherwise it tears down the
        /// old client, cancels any connect or purchase still pending, and starts a fresh connection
        /// whose outcome completes the new _tcsConnect.
        /// </summary>
        public static Task<bool> ConnectAsync()
        {
            void OnSetupFinished(BillingResult billingResult)
            {
                // Response code 0 is the store's OK code; any other result leaves the client
                // marked disconnected.
                _isConnected = ((int)billingResult.ResponseCode == 0);
                _tcsConnect?.TrySetResult(_isConnected);
            }

            // Ends a connect or purchase still waiting, since the dropped client will not answer it.
            void OnDisconnected()
            {
                Reset();
                _tcsConnect?.TrySetResult(false);
                _tcsPurchase?.TrySetCanceled();
            }

            // Here _tcsConnect was already completed with true by OnSetupFinished, so TrySetResult
            // changes nothing and the caller gets true at once.
            if (_isConnected && _billingClient != null && _billingClientBuilder != null)
            {
                _tcsConnect?.TrySetResult(_isConnected);
                return _tcsConnect.Task;
            }

            Reset();

            // Cancelling makes earlier awaiters of these tasks throw, and their own catch blocks
            // turn that into Other.
            try
            {
                _tcsPurchase?.TrySetCanceled();
                _tcsConnect?.TrySetCanceled();
            }
            catch (Exception) {  }

            _tcsPurchase = null;
            _tcsConnect = new TaskCompletionSource<bool>();

            _billingClientBuilder = BillingClient.NewBuilder(_context);
            // The listener receives every purchase update; OnPurchasesUpdated forwards it to
            // whichever MakePurchase is waiting.
            _billingClientBuilder.SetListener(new Action<BillingResult, IList<Android.BillingClient.Api.Purchase>>(OnPurchasesUpdated));
            _billingClient = _billingClientBuilder.EnablePendingPurchases().Build();

            _billingClient.StartConnection(OnSetupFinished, OnDisconnected);

            return _tcsConnect.Task;
        }

        /// <summary>
        /// With no pending purchase the update is dropped, and TrySetResult ignores a second update
        /// for the same source.
        /// </summary>
        public static void OnPurchasesUpdated(BillingResult billingResult, IList<Android.BillingClient.Api.Purchase> purchases)
        {
            _tcsPurchase?.TrySetResult((billingResult, purchases));
        }

        /// <summary>
        /// Marks the client disconnected and releases the builder and client; if ending the
        /// connection throws, both fields are still nulled so the next ConnectAsync rebuilds them.
        /// </summary>
        public static void Reset()
        {
            try
            {
                _isConnected = false;
                _billingClientBuilder?.Dispose();
                _billingClientBuilder = null;

                _billingClient?.EndConnection();
                _billingClient?.Dispose();
                _billingClient = null;
            }
            catch (Exception)
            {
                _billingClientBuilder = null;
                _billingClient = null;
            }
        }

        /// <summary>
        /// A failed connection, a non-OK query or any exception all end in Other.
        /// </summary>
        public static async void GetProducts(string[] productIds, Action<Billing.Response> action)
        {
            _currentAction = action;

            try
            {
                var isConnected = await ConnectAsync();
                if (!isConnected)
                {
                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                // Queries in-app products only, not subscriptions.
                var skusDetailsParams = SkuDetailsParams.NewBuilder().SetType(Android.BillingClient.Api.BillingClient.SkuType.Inapp).SetSkusList(productIds).Build();
                var skuDetailsResult = await _billingClient.QuerySkuDetailsAsync(skusDetailsParams);

                var code = ParseBillingResult(skuDetailsResult?.Result);

                if (code == ResponseCode.Success)
                {
                    var count = skuDetailsResult.SkuDetails.Count;
                    var response = new Response();
                    response.Code = ResponseCode.Success;
                    response.Products = new Product[count];

                    for (int i = 0; i < count; ++i)
                    {
                        var item = skuDetailsResult.SkuDetails[i];
                        response.Products[i] = new Product
                        {
                            ProductId = item.Sku,
                            CurrencyCode = item.PriceCurrencyCode,
                            Description = item.Description,
                            LocalizedPrice = item.Price,
                            MicrosPrice = item.PriceAmountMicros,
                        };
                    }

                    Callback(response);
                    return;
                }

            }
            catch (Exception) { }

            Callback(new Response { Code = ResponseCode.Other });
        }

        /// <summary>
        /// Once connected, this reports Success with whatever _GetPurchases returns, which is an
        /// empty list when the query failed.
        /// </summary>
        public static async void GetPurchases(Action<Response> action)
        {
            _currentAction = action;
            
            var isConnected = false;
            try
            {
                isConnected = await ConnectAsync();

            }
            catch (Exception)
            {
                isConnected = false;
            }
            if (!isConnected)
            {
                Callback(new Response { Code = ResponseCode.Other });
                return;
            }

            // Awaited outside any try, because _GetPurchases returns an empty array instead of
            // throwing.
            var purchases = await _GetPurchases();
            Callback(new Response { Code = ResponseCode.Success, Purchases = purchases.ToArray() });
        }


        /// <summary>
        /// Runs the blocking QueryPurchases call on the thread pool. Each purchase's ProductId is
        /// its first SKU, and its receipt packs the original JSON together with the signature.
        /// </summary>
        internal static Task<Purchase[]> _GetPurchases()
        {
            var task = Task.Run(() => {
                var purchases = new List<Purchase>();
                try
                {
                    var purchasesResult = _billingClient.QueryPurchases(Android.BillingClient.Api.BillingClient.SkuType.Inapp);
                    var result = ParseBillingResult(purchasesResult.BillingResult);

                    if (result == ResponseCode.Success)
                    {
                        for (int i = 0; i < purchasesResult.PurchasesList.Count; i++)
                        {
                            var p = purchasesResult.PurchasesList[i];
                            purchases.Add(new Purchase
                            {
                                ProductId = purchasesResult.PurchasesList[i].Skus[0],
                                Token = purchasesResult.PurchasesList[i].PurchaseToken,
                                Receipt = Json.stringify(new Dynamic
                                {
                                    ["data"] = purchasesResult.PurchasesList[i].OriginalJson,
                                    ["signature"] = purchasesResult.PurchasesList[i].Signature
                                })
                            });

                        }
                    }
                }
                catch (Exception)
                {
                    purchases = new List<Purchase>();
                }
                return purchases.ToArray();
            });

            return task;
        }


        /// <summary>
        /// Order matters: connect, refuse if another purchase flow is still waiting, look up the
        /// product details, create _tcsPurchase, then launch the flow, so the listener always finds
        /// a source to complete.
        /// </summary>
        public static async void MakePurchase(string productId, Action<Response> action)
        {
            _currentAction = action;
            try
            {
                var isConnected = await ConnectAsync();
                if (!isConnected)
                {
                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                // A pending _tcsPurchase means another flow is still awaiting its listener result;
                // starting a second would replace that source and leave the first waiting.
                if (_tcsPurchase?.Task != null && !_tcsPurchase.Task.IsCompleted)
                {
                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                var skusDetailsParams = SkuDetailsParams.NewBuilder().SetType(Android.BillingClient.Api.BillingClient.SkuType.Inapp).SetSkusList(new List<string>() { productId }).Build();
                var skuDetailsResult = await _billingClient.QuerySkuDetailsAsync(skusDetailsParams);

                var code = ParseBillingResult(skuDetailsResult?.Result);
                if (code != ResponseCode.Success)
                {
                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                var skuDetails = skuDetailsResult.SkuDetails.FirstOrDefault();
                // Thrown only to reach the catch below, which reports Other.
                if (skuDetails == null)
                    throw new ArgumentException($"{productId} does not exist");


                var billingFlowParams = BillingFlowParams.NewBuilder().SetSkuDetails(skuDetails).Build();

                _tcsPurchase = new TaskCompletionSource<(BillingResult Item1, IList<Android.BillingClient.Api.Purchase> Item2)>();
                var billingResult = _billingClient.LaunchBillingFlow(_activity, billingFlowParams);

                // This checks only that the purchase screen launched; the outcome arrives later
                // through OnPurchasesUpdated.
                code = ParseBillingResult(billingResult);
                if (code != ResponseCode.Success)
                {
                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                // Throws TaskCanceledException if the service disconnects or a reconnect cancels
                // the source, and the catch turns that into Other.
                var (result, list) = await _tcsPurchase.Task;

                code = ParseBillingResult(result);

                // Non-OK codes pass through unchanged, so a user cancel reaches the caller as
                // UserCancelled.
                if (code != ResponseCode.Success)
                {
                    Callback(new Response { Code = code });
                    return;
                }

                // When the update lacks this product, for instance because the list was null, the
                // owned purchases are queried instead and the first match is reported.
                var purchase = list?.FirstOrDefault(p => p.Skus.Contains(productId));
                if (purchase == null)
                {
                    var purchases = await _GetPurchases();

                    if (purchases != null)
                    {
                        var p = purchases.FirstOrDefault(x => x.ProductId == productId);
                        if (p != null)
                        {
                            Callback(new Response { Code = ResponseCode.Success, Purchases = new Purchase[] { p } });
                            return;
                        }
                    }

                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                var purchaseResponse = new Response
                {
                    Code = ResponseCode.Success,
                    Purchases = new Purchase[]
                    {
                        new Purchase
                        {
                            ProductId = purchase.Skus[0],
                            Token = purchase.PurchaseToken,
                            Receipt = Json.stringify(new Dynamic
                            {
                                ["data"] = purchase.OriginalJson,
                                ["signature"] = purchase.Signature
                            })
                        }
                    }
                };

                Callback(purchaseResponse);
            }
            catch (Exception)
            {
                Callback(new Response { Code = ResponseCode.Other });
            }
        }

        /// <summary>
        /// Consumes by token alone; the response carries only the mapped code.
        /// </summary>
        public static async void ConsumePurchase(Purchase purchase, Action<Response> action)
        {
            _currentAction = action;

            try
            {
                var isConnected = await ConnectAsync();
                if (!isConnected)
                {
                    Callback(new Response { Code = ResponseCode.Other });
                    return;
                }

                var consumeParams = ConsumeParams.NewBuilder().SetPurchaseToken(purchase.Token).Build();
                var result = await _billingClient.ConsumeAsync(consumeParams);

                Callback( new Response {  Code = ParseBillingResult(result.BillingResult) } );
            }
            catch (Exception)
            {
                Callback(new Response { Code = ResponseCode.Other });
            }
        }

        /// <summary>
        /// A null result, as from a failed query, counts as Other, as does every code besides OK
        /// and UserCancelled.
        /// </summary>
        private static ResponseCode ParseBillingResult(BillingResult result)
        {
            if (result == null)
                return ResponseCode.Other;

            switch (result.ResponseCode)
            {
                case BillingResponseCode.Ok:
                    return ResponseCode.Success;
                case BillingResponseCode.UserCancelled:
                    return ResponseCode.UserCancelled;
                default:
                    return ResponseCode.Other;
            }
        }


        internal enum RequestType
        {
            GetProducts, GetPurchases, MakePurchase, Consume
        }

        /// <summary>
        /// One queued operation: Type picks which callback overload Run calls, Data carries its
        /// argument, and Source is the task handed back to the caller.
        /// </summary>
        internal class Request
        {
            public Billing.RequestType Type;
            public object Data;
            public TaskCompletionSource<Billing.Response> Source;

            /// <summary>
            /// Each branch starts the async operation and returns. Only an exception thrown while
            /// starting reaches the catch, which resets the client, waits 150 ms and tries once
            /// more; after two failures the request completes with Other and the last exception
            /// goes to App Center Crashes.
            /// </summary>
            public void Run()
            {
                Exception ex = null;

                for (int i = 0; i < 2; ++i)
                {
                    try
                    {
                        switch (Type)
                        {
                            case RequestType.GetProducts:
                                // Data is cast with as, so an argument of the wrong type arrives
                                // as null.
                                Billing.GetProducts(Data as string[], (response) => { _Complete(response); });
                                return;
                            case RequestType.GetPurchases:
                                Billing.GetPurchases((response) => { _Complete(response); });
                                return;
                            case RequestType.MakePurchase:
                                Billing.MakePurchase(Data as string, (response) => { _Complete(response); });
                                return;
                            case RequestType.Consume:
                                Billing.ConsumePurchase(Data as Purchase, (response) => { _Complete(response); });
                                return;
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        Billing.Reset();
                        // Blocks the current thread, which still holds the queue lock, for the
                        // whole delay.
                        Task.Delay(150).Wait();
                    }
                }

                _Complete(new Billing.Response { Code = Billing.ResponseCode.Other });

                if (ex != null)
                {
                    try
                    {
                        Crashes.TrackError(ex);
                    }
                    catch (Exception)
                    {
                    }
                }

            }

            /// <summary>
            /// Runs from the operation's callback, or directly once Run gives up; it frees the
            /// queue and starts the next request under the same lock.
            /// </summary>
            internal void _Complete(Billing.Response response)
            {
                lock (_requestQueue)
                {
                    Billing._working = false;
                    if (Source != null && !Source.Task.IsCompleted)
                        Source.TrySetResult(response); // just to be safe
                    Billing._ProcessQueue();
                }
            }
        }

        /// <summary>
        /// FIFO list of waiting Requests, which also serves as the lock object guarding _working.
        /// </summary>
        static List<Request> _requestQueue = new List<Request>();
    }
}
