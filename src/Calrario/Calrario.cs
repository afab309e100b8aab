/*
 * Groups static helpers for a game client: a cached per-device key built from Android device data,
 * a client-side list of blocked player ids, a rating prompt that counts server-confirmed successes
 * and saves progress per player, analytics that forwards named events to App Center and Firebase,
 * and a rolling frames-per-second counter per scene. Key, BlockManager and FPSCounter keep their
 * state in static fields, while RateMe and Analytics expose lazily created singletons. Storage is
 * the shared persistence for the generated device id, rating status, first login time and
 * per-scene FPS. BlockManager.AddId and RemoveId need CalrarioController.instance set, and only
 * FPSCounter.Init subscribes the counter to pause and resume.
 */
using System;
using System.Collections.Generic;
using Velleza;
using Calrario.Net;
using Calrario.Model;
using Android.Content;
using System.Text;
using Velleza.Plugin.Billing;
using System.Security.Cryptography;
using Android.Net.Wifi;
using System.Linq;
using Android.Provider;
using Android.OS;
using Java.Util;
using System.Collections;
using Velleza.Plugin.FireBase;
using Velleza.Plugin.Facebook;
using Velleza.Plugin.AppCenter;


namespace Calrario
{
    /// <summary>
    /// Derives one device key per process and caches it in _Value, so every later read returns the
    /// same string.
    /// </summary>
    public static class Key
    {
        /// <summary>
        /// Selects the algorithm, but it is read only on the first access to Value, so it must be
        /// set before then; changing it afterwards has no effect.
        /// </summary>
        public static Int32 Version = 0;

        private static String _Value = null;
        public static String Value
        {
            get {
                if (_Value == null)
                    _Value = Version == 0 ? CalculateVersion0() : CalculateVersion1();
                return _Value;
            }
        }

        /// <summary>
        /// Appends a one-byte checksum in hex: the length plus the sum of all char codes, masked to
        /// 0xFF. Example: "AB" gives 2 + 65 + 66 = 133 = 0x85, so the result is "AB-85"; an empty
        /// string gives "-0". Format "X" drops leading zeros, so a checksum of 0x05 appears as
        /// "-5".
        /// </summary>
        internal static String CRC(String src)
        {
            Int32 crc = src.Length;

            for (Int32 i = 0; i < src.Length; ++i)
                crc += src[i];

            return src + "-" + (crc & 0xFF).ToString("X");
        }

        /// <summary>
        /// Concatenates the serial, a digit string from build property lengths, the Android id and
        /// the Wi-Fi MAC address, and returns the MD5 of that string as 32 uppercase hex
        /// characters.
        /// </summary>
        private static String CalculateVersion0()
        {
            String serial = Build.Serial;

            // Each build field contributes only its length modulo 10 as one digit, e.g. a Board of
            // length 12 adds "2"; the digits are concatenated, not summed, because the expression
            // starts with a string literal.
            String buildDigits = "35"
                + (Build.Board.Length % 10)
                + (Build.Brand.Length % 10)
                + (Build.CpuAbi.Length % 10)
                + (Build.Device.Length % 10)
                + (Build.Display.Length % 10)
                + (Build.Host.Length % 10)
                + (Build.Id.Length % 10)
                + (Build.Manufacturer.Length % 10)
                + (Build.Model.Length % 10)
                + (Build.Product.Length % 10)
                + (Build.Tags.Length % 10)
                + (Build.Type.Length % 10)
                + (Build.User.Length % 10);

            var contentResolver = GameActivity.I.ContentResolver;
            var androidId = Settings.Secure.GetString(contentResolver, Settings.Secure.AndroidId);
            WifiManager wifiManager = (WifiManager)GameActivity.I.GetSystemService(Context.WifiService);
            String macAddress = wifiManager.ConnectionInfo.MacAddress;
            String s = serial + buildDigits + androidId + macAddress;

            MD5 md5 = MD5.Create();
            // ASCII encoding replaces any non-ASCII character with '?' before hashing, so such
            // characters do not change the hash individually.
            byte[] inputBytes = Encoding.ASCII.GetBytes(s);
            byte[] hash = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Builds "androidId-serial" from whichever of the two could be read, falls back to a
        /// random UUID kept in storage only when both are empty, and appends the CRC suffix.
        /// </summary>
        private static String CalculateVersion1()
        {
            String dev = null;
            
            String prefKey = "__gendevid__";
            String androidId = "";
            // A failure reading either id is swallowed and leaves an empty string, which the check
            // below treats as unavailable.
            try
            {
                androidId = Settings.Secure.GetString(GameActivity.I.ContentResolver, Settings.Secure.AndroidId);
            }
            catch (System.Exception){
            }
            String serialDeviceId = "";
            try
            {
                serialDeviceId = Build.Serial;

            }
            catch (System.Exception)
            {
            }

            // With only one side empty the result still keeps its dash, e.g. "abc-" when the
            // serial is missing.
            if (String.IsNullOrEmpty(androidId) && String.IsNullOrEmpty(serialDeviceId))
            {
                dev = Storage.Load<String>(prefKey);

                // The first run generates and saves the UUID, so later runs on the same install
                // reuse the same value.
                if (dev == null)
                {
                    dev = UUID.RandomUUID().ToString();
                    Storage.Save(prefKey, dev);
                }
            }
            else
            {
                dev = androidId + "-" + serialDeviceId;
            }      

            return CRC(dev);
        }
    }

    /// <summary>
    /// Holds blocked player ids in a public static list shared by every caller; ids are floats as
    /// the Api returns them.
    /// </summary>
    public static class BlockManager
    {
        /// <summary>
        /// Being async void, callers cannot await completion or observe exceptions; a null reply
        /// leaves the current list untouched.
        /// </summary>
        public static async void FetchBlockedIds()
        {
            var blockedIds = await Api.GetBlockedPlayerIds();
            if (blockedIds == null)
                return;

            SetBlockedIds(blockedIds);
        }

        /// <summary>
        /// Stores the given list reference itself, so later AddId and RemoveId calls mutate the
        /// caller's list too.
        /// </summary>
        public static void SetBlockedIds(List<float> blockedIds)
        {
            if (blockedIds == null)
                return;

            BlockedIds = blockedIds;
        }

        /// <summary>
        /// Keeps ids unique and refreshes the UI only when something was added.
        /// CalrarioController.instance must be set first.
        /// </summary>
        public static void AddId(float id)
        {          
            if (!BlockedIds.Contains(id))
            {
                BlockedIds.Add(id);
                CalrarioController.instance.refreshBlockedList();
            }
        }

        /// <summary>
        /// Refreshes the blocked list UI even when the id was not present; Remove deletes only the
        /// first matching entry.
        /// </summary>
        public static void RemoveId(float id)
        {          
            BlockedIds.Remove(id);
            CalrarioController.instance.refreshBlockedList();
        }

        /// <summary>
        /// Matching uses exact float equality, so an id must arrive with the identical value to be
        /// found.
        /// </summary>
        public static bool IsBlocked(float id)
        {
            return BlockedIds.Contains(id);
        }

        public static List<float> BlockedIds = new List<float>();
    }

    [Obsolete("Not used any more, Use Rate instead")]
    public class RateMe
    {
        /// <summary>
        /// Created on first access to Singleton and never replaced.
        /// </summary>
        private static RateMe _singleton;
        public static RateMe Singleton
        {
            get
            {
                if (_singleton == null)
                    _singleton = new RateMe();
                return _singleton;
            }
        }

        /// <summary>
        /// Raised by Check once both thresholds hold and cleared by Rate after the player answers.
        /// </summary>
        public Boolean Ready { get; private set; }

        private Int64 _playerId;
        private Int32 _minSuccess;
        private Int32 _minDays;
        /// <summary>
        /// Minimum gap between counted successes in milliseconds, converted from seconds in Setup.
        /// </summary>
        private Int64 _successFrequency;
        private Int32 _laterDays;
        private RateMeModel _rateModel;
        /// <summary>
        /// Kept only in memory and starting at zero, so the first Check after a restart is never
        /// throttled.
        /// </summary>
        private Int64 _lastSuccessTime;

        /// <summary>
        /// Milliseconds in one day; being a double, date values computed with it are doubles.
        /// </summary>
        private static Double _oneDay = 24 * 60 * 60 * 1000; // milliseconds;
        private const String _rateStorageKey = "__rateStatus__";

        /// <summary>
        /// Milliseconds since a fixed UTC epoch, the common time base for NextDate and
        /// _lastSuccessTime.
        /// </summary>
        static Int64 Now()
        {
            return (Int64)(DateTime.UtcNow - new DateTime(2019, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Must run before Rate, which reads _rateModel. Example: Setup(3, 2, 60, 5, id) counts at
        /// most one success per 60000 ms, and a player with no stored state gets a first prompt
        /// date two days from now.
        /// </summary>
        public void Setup(Int32 minSuccess, Int32 minDays, Int32 successFrequency, Int32 laterDays, Int64 playerId)
        {
            _minSuccess = minSuccess;
            _minDays = minDays;
            _successFrequency = successFrequency * 1000;
            _laterDays = laterDays;
            _playerId = playerId;

            _rateModel = GetRateModel(_playerId);
            if (_rateModel == null) _rateModel = new RateMeModel(false, 0, Now() + _minDays * _oneDay);

            Check();
        }

        /// <summary>
        /// Asks the server whether the player already rated; if so the model is marked completed
        /// and saved, otherwise one success is counted and saved and Ready is raised when both
        /// thresholds hold. Being async void, Setup returns before this finishes.
        /// </summary>
        private async void Check()
        {
            if (_rateModel.Completed || Now() - _lastSuccessTime < _successFrequency) return;

            Ask2RateModel model = await Api.Ask2Rate(_playerId);

            _rateModel.Completed = model.RatedBefore;
            if (_rateModel.Completed)
            {
                Flush();
                return;
            }

            _rateModel.Success += 1;
            _lastSuccessTime = Now();
            Flush();

            if (_rateModel.Success >= _minSuccess && Now() >= _rateModel.NextDate)
                Ready = true;
        }

        /// <summary>
        /// Accepting opens the store page, subscribes OnResume so the rating is reported once the
        /// app comes back, and marks the model completed; declining moves NextDate laterDays ahead
        /// and zeroes the success count, so minSuccess must be reached again.
        /// </summary>
        public void Rate(Boolean decision, String appId)
        {
            if (decision)
            {
                GameActivity.ResumeEvent += OnResume;
                Device.OpenRateUrl(appId);
                _rateModel.Completed = true;
            }
            else
            {
                _rateModel.NextDate = Now() + _oneDay * _laterDays;
                _rateModel.Success = 0;
            }

            Ready = false;
            Flush();
        }

        void Flush()
        {
            SaveRateModel(_rateModel, _playerId);
        }

        public static RateMeModel GetRateModel(Int64 playerId)
        {
            // The key is the prefix followed by the player id, so each player on the device has
            // separate rating state.
            var raw = Storage.Load<Dynamic>(_rateStorageKey + playerId);
            if (raw != null)
            {
                return new RateMeModel(raw.ToBool("Completed"), raw.ToInt("Success"), raw.ToLong("NextDate"));
            }
            return null;
        }

        public static void SaveRateModel(RateMeModel model, Int64 playerId)
        {
            Storage.Save(_rateStorageKey + playerId, new Dynamic
            {
                ["Completed"] = model.Completed,
                ["Success"] = model.Success,
                ["NextDate"] = model.NextDate
            });
        }

        /// <summary>
        /// Unsubscribes itself after reporting, so each subscription made by Rate reports the
        /// rating once.
        /// </summary>
        private static void OnResume()
        {
            Api.Rate();
            GameActivity.ResumeEvent -= OnResume;
        }
    }

    /// <summary>
    /// Forwards gameplay events to App Center and Firebase; the empty virtual methods are hooks for
    /// a subclass installed through Setup, since callers reach tracking through Singleton.
    /// </summary>
    public class Analytics
    {
        private static Analytics _singleton;
        /// <summary>
        /// Lazily creates a base Analytics when none was set; the setter replaces the instance for
        /// all later callers.
        /// </summary>
        public static Analytics Singleton { get { if (_singleton == null) _singleton = new Analytics(); return _singleton; } set { _singleton = value; } }
        
        public static void Setup(Analytics singleton)
        {
            Singleton = singleton;
        }


        public void TrackTransactionError(Int64 transaction, String product, Int32 player, Int32 error)
        {
            var param = new Dictionary<String, String>();
            param.Add("Transaction", transaction.ToString());
            param.Add("Product", product.ToString());
            param.Add("Player", player.ToString());
            param.Add("Error", error.ToString());
            LogAppCenterEvent("TransactionError", param);
        }

        public void TrackFbLoginError(String error, String machineKey)
        {
            var param = new Dictionary<String, String>();
            param.Add("error", error);
            
            // A null machine key is left out of the event rather than sent as a value.
            if (machineKey != null)
                param.Add("machineKey", machineKey);
            
            LogAppCenterEvent("FbLoginError", param);
        }

        /// <summary>
        /// Countries reported individually by TrackAds; any other value, including null, is grouped
        /// under OtherCountriesTag.
        /// </summary>
        private static readonly String[] CountriesTags = new String[] { "US", "GB", "CA", "IT", "DE", "FR", "IL", "AU", "NL", "ES" };
        private static readonly String OtherCountriesTag = "OTHERS";
        
        public virtual void TrackRate() { }

        public virtual void TrackAppOpen() { }

        public virtual void TrackLoginIntent(LoginType type) { }

        public const string _firstLoginTimeKey = "__firstlogintime__";
        
        /// <summary>
        /// Records the login type as a Firebase user property and logs an App Center event whose
        /// single key is "Login" followed by the type name.
        /// </summary>
        public virtual void TrackLogin(LoginType type, String result, LoginModel response)
        {
            FireBaseHelper.SetUserProperty("user_login_type", type.ToString());

            var param = new Dictionary<String, String> { { "Login" + type.ToString(), result } };
            LogAppCenterEvent("Login", param);
        }

        /// <summary>
        /// Logs two events with the same result: one keyed by ad type, one keyed by the player's
        /// country or the OTHERS group.
        /// </summary>
        public void TrackAds(String adType, String result)
        {
            var param = new Dictionary<String, String>();
            var countryParam = new Dictionary<String, String>();

            param.Add(adType, result);
            countryParam.Add(CountriesTags.Contains(GlobalModel.myCountry) ?GlobalModel.myCountry : OtherCountriesTag, result);
            
            LogAppCenterEvent("Ad", param);
            LogAppCenterEvent("AdCountry", countryParam);
        }

        public virtual void SendPlayed()
        {
            LogFirebaseEvent("PlayedEver");
            LogFirebaseEvent("GameCount");
        }

        /// <summary>
        /// Only levels 2 to 5, 10, 15, 20, 30, 40 and 50 are reported; &amp;&amp; binds tighter
        /// than ||, so the first pair forms the 2 to 5 range. Level 7 logs nothing, while level 3
        /// goes to Firebase, Facebook and both custom hooks.
        /// </summary>
        public void SendLevel(int level)
        {
            if(level > 1 && level < 6 || level == 10 || level == 15 || level == 20 || level == 30 || level == 40 || level == 50)
            {
                LogFirebaseEvent("Level" + level.ToString());
                FbHelper.LogAchievedLevel(level);
                TrackCustomFbEvent("Level" + level.ToString());
                TrackCustomAppsflyerEvent("Level" + level.ToString());
            }
        }

        public void TrackVoiceSpeech(Boolean decision)
        {
            var param = new Dictionary<String, String>();
            
            param.Add("DictationUsed", decision.ToString());

            LogAppCenterEvent("MessageSent", param);
        }

        /// <summary>
        /// Only an accepted rating is tracked, and it is always recorded as five stars from "Ok".
        /// </summary>
        public void TrackRate(Boolean decision)
        {
            if (decision)
                TrackRateStars("Ok", "5");
        }

        /// <summary>
        /// The key is "Rate" plus the source, e.g. "RateOk" with value "5".
        /// </summary>
        public void TrackRateStars(String from, String count = "0")
        {
            var param = new Dictionary<String, String>();

            param.Add("Rate" + from, count);

            LogAppCenterEvent("RateStarCount", param);
        }

        public void TrackButtonClick(String from)
        {
            var param = new Dictionary<String, String>();

            param.Add(from, "Count");

            LogAppCenterEvent("ButtonClickCount", param);
        }

        public void TrackButtonClickOnMatch(Dictionary<String, String> param)
        {            
            LogAppCenterEvent("ButtonClickedWhilePlaying", param);
        }

        public void TrackPuff() {
            LogAppCenterEvent("Puff");
        }


        public void LogFirebaseEvent(String eventId, IDictionary<String, String> parameters = null)
        {
            FireBaseHelper.LogEvent(eventId, parameters);
        }

        public void LogFirebaseRevenueEvent(String eventId, IDictionary<String, String> parameters, double revenue)
        {
            FireBaseHelper.LogRevenueEvent(eventId, parameters, revenue);
        }

        public void TrackOpenPushNotification(bool decision)
        {
            var param = new Dictionary<String, String>();

            param.Add("Decision", decision.ToString());

            LogAppCenterEvent("OpenPushNotification", param);
        }

        public void LogError(Exception exception, Dictionary<String, String> @params = null)
        {
            Velleza.Plugin.AppCenter.Logger.LogError(exception, @params);
        }

        protected void LogAppCenterEvent(String eventName, Dictionary<string, string> @params = null)
        {
            Velleza.Plugin.AppCenter.Logger.LogEvent(eventName, @params);
        }
        
        /// <summary>
        /// Computes whole days since the first recorded login from local-time ticks and reports
        /// days 1 to 7, day 14 and every 30th day up to 360. Example: day 60 passes the modulo
        /// test, day 45 does not, and day 390 exceeds the cap. Day 0 reports nothing.
        /// </summary>
        public virtual void TrackRetention()
        {
            var firstloginTime = GetFirstLoginTime();
            var diff = DateTime.Now.Ticks - firstloginTime;
            var diffTimeSpan = new TimeSpan(diff);
            if (diffTimeSpan.Days > 0)
            {
                if (diffTimeSpan.Days < 8 || diffTimeSpan.Days == 14 || (diffTimeSpan.Days <= 360 && diffTimeSpan.Days % 30 == 0))
                {                    
                    LogFirebaseEvent("RetentionDay" + diffTimeSpan.Days);
                    TrackCustomFbEvent("RetentionDay" + diffTimeSpan.Days);
                    TrackCustomAppsflyerEvent("RetentionDay" + diffTimeSpan.Days);
                }
            }           
        }

        public virtual void TrackRewardedVideoShow() { }
        public virtual void TrackCustomFbEvent(String eventName) { }

        public virtual void TrackCustomAppsflyerEvent(String eventName) { }

        /// <summary>
        /// A stored value of 0 means nothing was saved; the first call records the current time, so
        /// retention days count from that call.
        /// </summary>
        private Int64 GetFirstLoginTime()
        {
            var firstLoginTime = Storage.Load<Int64>(_firstLoginTimeKey, 0);
            if (firstLoginTime == 0)
            {
                firstLoginTime = DateTime.Now.Ticks;
                Storage.Save(_firstLoginTimeKey, firstLoginTime);
            }

            return firstLoginTime;
        }

        /// <summary>
        /// Each of these tracking methods sends a one-entry dictionary whose key is the first
        /// argument and whose value is the second.
        /// </summary>
        public void TrackOffer(String offerId, String showType)
        {
            var param = new Dictionary<String, String>();

            param.Add(offerId, showType);

            LogAppCenterEvent("Offer", param);
        }

        public void TrackMatchMaking(String playTypeName, String matchMakingSuccess)
        {
            var param = new Dictionary<String, String>();

            param.Add(playTypeName, matchMakingSuccess);

            LogAppCenterEvent("MatchMaking", param);
        }

        public void TrackLeaderBoardClick(String source, String tab)
        {
            var param = new Dictionary<String, String>();

            param.Add(source, tab);

            LogAppCenterEvent("LeaderBoard", param);
        }

        public void TrackDialogEvents(String dialogName, String buttonName)
        {
            var param = new Dictionary<String, String>();

            param.Add(dialogName, buttonName);

            LogAppCenterEvent("Dialogs", param);
        }

        public void TrackTableListEvents(String ruleName, String buttonName)
        {
            var param = new Dictionary<String, String>();

            param.Add(ruleName, buttonName);

            LogAppCenterEvent("TableListBehaviour", param);
        }

        public void TrackMusicPlayerClicked()
        {
            LogAppCenterEvent("MusicPlayerClicked");
        }

        public virtual void TrackPurchase(Billing.Purchase purchase, ProductBaseModel product, Int64 transactionId) { }
        public virtual void TrackPurchaseIntent(String productId) { }
        public virtual void TrackGameCount(Int32 gameCount) { }
    }

    /// <summary>
    /// Measures frames per second per scene as a rolling average of the last MaxSamples one-second
    /// counts and saves that average to storage when the scene changes; Update must be called once
    /// per frame.
    /// </summary>
    public static class FPSCounter
    {
        const Int32 MaxSamples = 80;
        static Int32[] Ticklist = new Int32[MaxSamples];
        static Boolean IsActive = true;
        static Int32 TickCount;
        static Int32 TickIndex;
        static Int32 TickSum;

        const String FPSStorageKey = "__fpscount__";
        static Int64 FPSTimer;
        static Int32 FPS;
        static Scene2D LastScene;

        /// <summary>
        /// Subscribes to pause and resume and deletes any stored FPS value for each listed scene,
        /// so stored averages only come from the current session.
        /// </summary>
        public static void Init(String[] sceneNames)
        {
            GameActivity.PauseEvent += OnPause;
            GameActivity.ResumeEvent += OnResume;
            for (Int32 i = 0; i < sceneNames.Length; ++i)
            {
                String sceneName = sceneNames[i];
                Int32 prevfps = GetStorageFPS(sceneName);

                Storage.Delete(FPSStorageKey + sceneName);
            }
        }

        static Int32 GetStorageFPS(String sceneName)
        {
            return Storage.Load<Int32>(FPSStorageKey + sceneName, 0);
        }

        static void SaveStorageFPS(String sceneName, Int32 fps)
        {
            Storage.Save(FPSStorageKey + sceneName, fps);
        }

        static void ResetTick()
        {
            Ticklist = new Int32[MaxSamples];
            TickCount = 0;
            TickIndex = 0;
            TickSum = 0;
        }

        /// <summary>
        /// Ring buffer: subtracts the sample being overwritten and adds the new one, so TickSum
        /// always equals the sum of stored samples. Example: once 80 samples are held, the 81st
        /// overwrites slot 0 and the average is TickSum / 80; before that, it divides by the
        /// samples seen so far.
        /// </summary>
        static Int32 CalcAverageTick(Int32 newtick)
        {
            TickSum -= Ticklist[TickIndex];
            TickSum += newtick;
            Ticklist[TickIndex] = newtick;
            if (++TickIndex == MaxSamples)
                TickIndex = 0;

            TickCount = Math.Min(TickCount + 1, MaxSamples);

            return TickSum / TickCount;
        }

        /// <summary>
        /// Divides by TickCount, so callers must make sure at least one sample exists; Update
        /// checks TickCount &gt; 0 first.
        /// </summary>
        static Int32 CalcAverageTick()
        {
            return TickSum / TickCount;
        }

        /// <summary>
        /// Counts calls as frames; when more than 1000 ms have passed since FPSTimer, the count
        /// becomes one sample and a new second starts.
        /// </summary>
        public static void Update()
        {
            if (!IsActive) return;

            if (Scene2D.currentScene == null) return;

            // On a scene change, the previous scene's average is saved under its type name and the
            // ring buffer is cleared for the new scene.
            if (LastScene != Scene2D.currentScene)
            {
                if (LastScene != null && TickCount > 0)
                {
                    SaveStorageFPS(LastScene.GetType().Name, CalcAverageTick());
                }
                ResetTick();
                LastScene = Scene2D.currentScene;
            }

            Int64 now = Platform.GetActualTimer();
            if (now - FPSTimer > 1000)
            {
                CalcAverageTick(FPS);
                FPS = 0;
                FPSTimer = now;
            }
            else ++FPS;
        }

        private static void OnPause()
        {
            // While inactive Update returns at once, so no frames or samples accrue during the
            // pause.
            IsActive = false;
        }

        private static void OnResume()
        {
            IsActive = true;
            // The second cut short by the pause is not counted.
            FPS = 0;
            FPSTimer = Platform.GetActualTimer();
        }
    }
}
