using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velleza;
using Calrario.Model;

namespace Calrario.Net
{
    /// <summary>
    /// The game's HTTP JSON API: POST address + route with a JSON object, answered with one. The
    /// address is "api" of the asset settings.json, or GAME_API_URL when that is set. Calls run off
    /// the game thread and their tasks complete on it. No answer gives null; a model is then read
    /// from an empty answer.
    /// </summary>
    public static class Api
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// The session of the last login, sent with every call that brings no token of its own.
        /// </summary>
        public static string Token;

        private static string Address => Environment.GetEnvironmentVariable("GAME_API_URL")
            ?? Json.parse<Dynamic>(Asset.Load<string>("settings.json"))?.ToString("api");

        internal static Task<Dynamic> Post(string route, Dynamic body)
        {
            if (!body.ContainsKey("token"))
                body["token"] = Token;
            string url = Address + route;
            var done = new TaskCompletionSource<Dynamic>();
            Task.Run(async () =>
            {
                Dynamic answer = null;
                try
                {
                    var response = await _http.PostAsync(url, new StringContent(Json.stringify(body)));
                    if (response.IsSuccessStatusCode)
                        answer = Json.parse<Dynamic>(await response.Content.ReadAsStringAsync());
                }
                catch (Exception) { }
                Threading.RunOnGameThread(() => done.SetResult(answer));
            });
            return done.Task;
        }

        private static async Task<T> Model<T>(string route, Dynamic body)
        {
            return JsonModel.Deserialize<T>(await Post(route, body) ?? new Dynamic());
        }

        /// <summary>
        /// Names the device, so an agreement accepted before login counts at its login.
        /// </summary>
        public static Task<T> AcceptAgreement<T>()
        {
            return Model<T>("agreement", new Dynamic { ["key"] = Key.Value });
        }

        /// <summary>
        /// Asks for the player's messages of a type ("sm": from the game's staff); the answer
        /// carries the unread count.
        /// </summary>
        public static Task<T> Message<T>(int playerId, string type, string text, long lastId)
        {
            return Model<T>("message", new Dynamic { ["playerId"] = playerId, ["type"] = type, ["text"] = text, ["lastId"] = lastId });
        }

        public static Task<Ask2RateModel> Ask2Rate(long playerId)
        {
            return Model<Ask2RateModel>("ask2rate", new Dynamic { ["playerId"] = playerId });
        }

        /// <summary>
        /// Tells the server the player went to rate the game.
        /// </summary>
        public static void Rate()
        {
            Post("rate", new Dynamic());
        }

        /// <summary>
        /// Null when there was no answer.
        /// </summary>
        public static async Task<List<float>> GetBlockedPlayerIds()
        {
            var answer = await Post("blocked", new Dynamic());
            return (answer?["ids"] as List<object>)?.Select(id => id.ToFloat()).ToList();
        }

        /// <summary>
        /// Has the server credit a store purchase; null when it did not.
        /// </summary>
        internal static Task<Dynamic> VerifyPurchase(Billing.Purchase purchase)
        {
            return Post("purchase", new Dynamic { ["productId"] = purchase.ProductId, ["purchaseToken"] = purchase.Token, ["receipt"] = purchase.Receipt });
        }

        internal static async Task<List<object>> GetList(string route)
        {
            return (await Post(route, new Dynamic()))?["list"] as List<object> ?? new List<object>();
        }
    }
}
