/*
 * Settings state for the play-now filters. Filter values are stored per player; opening loads an
 * editable model and an untouched copy, every edit refreshes a binding for the layout, and Dispose
 * compares the two to report each changed filter to analytics. It also keeps a device-wide
 * auto-zoom value and hides the logout button while a table scene is current.
 */
using Calrario;
using Calrario.Model;
using Calrario.Module;
using Velleza;
using Yuzbir.Table;

namespace Yuzbir.Dialogs
{
    public class YuzbirSettings : SettingsModule
    {
        public Binding PlayNowParameters = new();
        public Binding HideLogoutButton = new(false);
        public const string PlaynowParamsKey = "__playNowParams__";
        private PlayNowModel _playNowModel;
        private PlayNowModel _openedModel;
        private const string _autoZoomState = "__autoZoom__";
        public override void Init()
        {
            base.Init();
            // Two separate loads give two independent objects, so edits to _playNowModel leave
            // _openedModel as the opening snapshot that Dispose compares against.
            _openedModel = GetPlayNowModel();
            _playNowModel = GetPlayNowModel();
            HideLogoutButton.Value = Scene2D.currentScene is TableScene;
            SetBindingValues();

        }
        /// <summary>
        /// field picks the filter: 0 Multiplied, 1 Coupled, 2 Assisted, 3 the do-not-show flag; any
        /// other field changes nothing but still refreshes the binding and, by default, saves.
        /// </summary>
        public void SetValues(int field, int value, bool shouldSave = true)
        {
            if (field == 0)
            {
                _playNowModel.Multiplied = value;
            }
            else if (field == 1)
            {
                _playNowModel.Coupled = value;
            }
            else if (field == 2)
            {
                _playNowModel.Assisted = value;
            }
            else if (field == 3)
            {
                _playNowModel.DontShowAgain = value.ToBool();
            }
            SetBindingValues();
            if (shouldSave)
            {
                SavePlayNowModel(_playNowModel);
            }
        }
        private void SetBindingValues()
        {
            PlayNowParameters.Value = new Dynamic
            {
                ["Multiplied"] = _playNowModel.Multiplied,
                ["Coupled"] = _playNowModel.Coupled,
                ["Assisted"] = _playNowModel.Assisted,
                ["DontShowAgain"]= _playNowModel.DontShowAgain,
            };
        }
        public static PlayNowModel GetPlayNowModel()
        {
            // The key is prefixed with the player id, so each player on the device keeps separate
            // filters; fields are stored under the short keys m, c, a and d.
            Dynamic data = Storage.Load<Dynamic>(GlobalModel.myId + PlaynowParamsKey);
            if (data == null)
            {
                // First use writes an all-zero, false model so later loads find data.
                PlayNowModel newModel = new(0, 0, 0, false);
                SavePlayNowModel(newModel);
                return newModel;
            }
            return new(data.ToInt("m"), data.ToInt("c"), data.ToInt("a"), data.ToBool("d"));
        }
        public static void SavePlayNowModel(PlayNowModel model)
        {
            Storage.Save<Dynamic>(GlobalModel.myId + PlaynowParamsKey, new Dynamic
            {
                ["m"] = model.Multiplied,
                ["c"] = model.Coupled,
                ["a"] = model.Assisted,
                ["d"] = model.DontShowAgain,
            });
        }
        /// <summary>
        /// Unlike the filters, the auto-zoom key has no player prefix; -1 is passed as the fallback
        /// when nothing is stored.
        /// </summary>
        public static int GetAutoZoomState() => Storage.Load<int>(_autoZoomState, -1);
        public static void SaveAutoZoomState(int autoZoom) => Storage.Save(_autoZoomState, autoZoom);
        public override void Dispose()
        {
            base.Dispose();
            var analytics = Analytics.Singleton as YuzbirAnalytics;
            bool sentEvent = false;
            // Each changed filter sends one event whose label comes from comparing with
            // TableFilter.YES and TableFilter.NO, any other value getting the third label; one
            // summary event follows if at least one changed.
            if (_openedModel.Multiplied != _playNowModel.Multiplied)
            {
                sentEvent = true;
                analytics.TrackPlayNowFilter("Katlamali", _playNowModel.Multiplied == TableFilter.YES ? "Evet" : _playNowModel.Multiplied == TableFilter.NO ? "Hayir" : "Farketmez");
            }
            if (_openedModel.Coupled != _playNowModel.Coupled)
            {
                sentEvent = true;
                analytics.TrackPlayNowFilter("Esli", _playNowModel.Coupled == TableFilter.YES ? "Evet" : _playNowModel.Coupled == TableFilter.NO ? "Hayir" : "Farketmez");
            }
            if (_openedModel.Assisted != _playNowModel.Assisted)
            {
                sentEvent = true;
                analytics.TrackPlayNowFilter("Yardimli", _playNowModel.Assisted == TableFilter.YES ? "Evet" : _playNowModel.Assisted == TableFilter.NO ? "Hayir" : "Farketmez");
            }
            if (sentEvent)
            {
                analytics.TrackPlayNowFilter("Degisim", "Kisi_Sayisi");
            }
        }
    }
}
