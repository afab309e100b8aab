/*
 * Filters the lobby table list by three three-state flags and a bet range. The UI edits temporary
 * copies (TempFilterFlags, TempBetInterval, TempBetIndex). UpdateTableList and SaveValues copy
 * them into the static final values that FilterTableList reads. Both then send the filtered list
 * to bindings tagged "TableList". Only the flags are stored in Storage. The bet range lives in
 * static memory only.
 */
using System;
using System.Collections.Generic;
using Velleza;
using Calrario;
using Calrario.Model;

namespace Yuzbir
{
    /// <summary>
    /// The constructor takes multiplied, coupled and assisted in that order, not the order of the
    /// properties.
    /// </summary>
    public class FilterFlags
    {
        public int Coupled { get; set; }
        public int Assisted { get; set; }
        public int Multiplied { get; set; }

        public FilterFlags(int multiplied = 0, int coupled = 0, int assisted = 0)
        {
            Coupled = coupled;
            Assisted = assisted;
            Multiplied = multiplied;
        }
    }

    /// <summary>
    /// Min and Max both 0 means any bet is accepted; see FilterTableList.
    /// </summary>
    public class BetInterval
    {
        public long Min { get; set; }
        public long Max { get; set; }

        public void CopyFrom(BetInterval newValues)
        {
            Min = newValues.Min;
            Max = newValues.Max;
        }
    }

    public class TableFilter : Group2D, IBindingContext
    {
        /// <summary>
        /// Each flag holds one of these three values; 0 is also the default for a new FilterFlags.
        /// </summary>
        public static int DOESNT_MATTER = 0;
        public static int YES = 1;
        public static int NO = 2;
        /// <summary>
        /// Static, so the committed filter is shared across all TableFilter instances and used by
        /// the static FilterTableList.
        /// </summary>
        public static FilterFlags FinalFlags = new FilterFlags();

        public FilterFlags TempFilterFlags = new FilterFlags();
        public static BetInterval FinalBetInterval = new BetInterval();
        public BetInterval TempBetInterval = new BetInterval();
        public List<BetInterval> Intervals;
        public static Binding TempBetIndex = new Binding(0);
        public int FinalBetIndex;

        public Binding Flags = new Binding();
        public Binding TempBet = new Binding();
        public Binding BetIntervals = new Binding();
        public Binding BetIntervalCount = new Binding(0);
        public Binding Changed = new Binding(false);

        public const string TABLEFILTERPARAMKEY = "__tableFilterParams__";
        private FilterFlags _savedFlags;

        /// <summary>
        /// SetBetIntervalValues runs first so that Intervals exists before SetTempBet indexes it.
        /// The two GetTableFilterModel calls return separate objects, so editing TempFilterFlags
        /// does not change _savedFlags.
        /// </summary>
        public override void Init()
        {
            SetBetIntervalValues();
            FilterFlags temp = GetTableFilterModel();
            TempFilterFlags = temp;
            Flags.Value = temp;

            _savedFlags = GetTableFilterModel();

            TempBetInterval.CopyFrom(FinalBetInterval);
            TempBet.Value = TempBetInterval;
        }

        public void SetBetIntervalValues()
        {
            // betFilter is parsed as a list of [min, max] pairs. Intervals[0] is an added 0/0 "any
            // bet" entry, so index i here is pair i-1 of betFilter. For example,
            // [[100,500],[500,2000]] gives three intervals and a count of 3.
            List<object> values = (List<object>)Json.parse(GlobalModel.lobbyParams.ToString("betFilter"));
            Intervals = new List<BetInterval>();
            Intervals.Add(new BetInterval());
            foreach (List<object> val in values)
            {
                BetInterval interval = new BetInterval();
                interval.Min = val[0].ToLong();
                interval.Max = val[1].ToLong();
                Intervals.Add(interval);
            }

            BetIntervals.Value = Intervals;
            BetIntervalCount.Value = Intervals.Count;
        }

        public void UpdateTableList()
        {
            // Builds a new object so that FinalFlags does not alias TempFilterFlags.
            FinalFlags = new FilterFlags(TempFilterFlags.Multiplied, TempFilterFlags.Coupled, TempFilterFlags.Assisted);
            FinalBetInterval.CopyFrom((BetInterval)TempBet.Value);
            FinalBetIndex = TempBetIndex.Value.ToInt();
            Binding.DispatchByTag("TableList", FilterTableList(GlobalModel.sortedTableList));
        }

        /// <summary>
        /// Keeps each table whose "fl" bits and "bet" match the committed filter. Bit 0 means
        /// coupled, bit 1 assisted and bit 2 multiplied. For example, fl = 5 is coupled and
        /// multiplied but not assisted, so it fails Assisted == YES and passes Assisted == NO or
        /// DOESNT_MATTER.
        /// </summary>
        public static List<object> FilterTableList(List<object> list)
        {
            List<object> newList = new List<object>();

            long betMin = FinalBetInterval.Min;
            long betMax = FinalBetInterval.Max;

            foreach (object table in list)
            {
                int flags = table.ToInt("fl");
                bool coupled = (flags & (1 << 0)) > 0;
                bool assisted = (flags & (1 << 1)) > 0;
                bool multiplied = (flags & (1 << 2)) > 0;
                bool filterCoupled = (FinalFlags.Coupled == YES) && (coupled) || 
                    FinalFlags.Coupled == NO && !coupled || FinalFlags.Coupled == DOESNT_MATTER;
                bool filterAssisted = FinalFlags.Assisted == YES && (assisted) || 
                    FinalFlags.Assisted == NO && !assisted || FinalFlags.Assisted == DOESNT_MATTER;
                bool filterMultiplied = FinalFlags.Multiplied == YES && (multiplied) || 
                    FinalFlags.Multiplied == NO && !multiplied || FinalFlags.Multiplied == DOESNT_MATTER;
                // The range is inclusive. Because && binds tighter than ||, a 0/0 interval lets
                // every bet through.
                bool filterBet = table.ToInt("bet") >= betMin && table.ToInt("bet") <= betMax || (betMin == 0 && betMax == 0);

                if (filterCoupled && filterAssisted && filterMultiplied && filterBet)
                {
                    newList.Add(table);
                }
            }

            return newList;
        }

        /// <summary>
        /// Negative indexes are ignored. Changed becomes true even if the same interval is picked
        /// again. The values are copied into the existing TempBetInterval object.
        /// </summary>
        public void SetTempBet(int index)
        {
            if (index < 0) return;
            Changed.Value = true;
            TempBetInterval.CopyFrom(Intervals[index]);
            TempBet.Value = TempBetInterval;
        }

        /// <summary>
        /// Clears both the temporary and the committed range to 0/0, which means any bet. It does
        /// not refilter the list; the cleared range takes effect on the next FilterTableList call.
        /// </summary>
        public void ResetBetInterval()
        {
            FinalBetInterval.Min = TempBetInterval.Min = TempBetInterval.Max = FinalBetInterval.Max = 0;
            TempBet.Value = TempBetInterval;
            FinalBetIndex = 0;
            TempBetIndex.Value = FinalBetIndex;
        }

        /// <summary>
        /// Drops unsaved bet edits by restoring the temporary values from the committed ones.
        /// </summary>
        public void ResetOptionHolder()
        {
            TempBetInterval.CopyFrom(FinalBetInterval);
            TempBet.Value = TempBetInterval;
            TempBetIndex.Value = FinalBetIndex;
        }

        /// <summary>
        /// Compares only the three flags with the last saved flags; bet changes are not checked
        /// here.
        /// </summary>
        private bool CheckIfValueChanged(FilterFlags flags)
        {
            if(_savedFlags.Multiplied != flags.Multiplied) {
                return true;
            }
            if(_savedFlags.Coupled != flags.Coupled) {
                return true;
            }
            if(_savedFlags.Assisted != flags.Assisted) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// option picks the filter: 0 multiplied, 1 coupled, 2 assisted; other values change nothing
        /// but still refresh Changed and Flags.
        /// </summary>
        public void SetValues(int option, int value)
        {
            if (option == 0) TempFilterFlags.Multiplied = value;
            if (option == 1) TempFilterFlags.Coupled = value;
            if (option == 2) TempFilterFlags.Assisted = value;
            Changed.Value = CheckIfValueChanged(TempFilterFlags);
            // Flags gets a Dynamic here rather than a FilterFlags, so SaveValues and UpdateTableList
            // read TempFilterFlags, which Flags always mirrors.
            Flags.Value = new Dynamic { ["Multiplied"] = TempFilterFlags.Multiplied, ["Coupled"] = TempFilterFlags.Coupled, ["Assisted"] = TempFilterFlags.Assisted };
        }

        /// <summary>
        /// Commits the flags and the bet range, stores the flags, reports each flag to analytics
        /// and refilters the list.
        /// </summary>
        public void SaveValues()
        {
            FinalFlags.Multiplied = TempFilterFlags.Multiplied;
            FinalFlags.Coupled = TempFilterFlags.Coupled;
            FinalFlags.Assisted = TempFilterFlags.Assisted;
            // From here _savedFlags refers to the same object as FinalFlags, so later comparisons
            // run against the committed flags.
            _savedFlags = FinalFlags;

            Changed.Value = false;

            SaveTableFilterModel(FinalFlags);

            FinalBetInterval.CopyFrom((BetInterval)TempBet.Value);
            FinalBetIndex = TempBetIndex.Value.ToInt();

            YuzbirAnalytics analytics = Analytics.Singleton as YuzbirAnalytics;
            // YES, NO and any other value map to the three fixed labels in this order. The same
            // mapping is used for each flag.
            analytics.TrackTableFilter("Katlamali", _savedFlags.Multiplied == YES ? "Evet" : _savedFlags.Multiplied == NO ? "Hayir" : "Farketmez");
            analytics.TrackTableFilter("Esli", _savedFlags.Coupled == YES ? "Evet" : _savedFlags.Coupled == NO ? "Hayir" : "Farketmez");
            analytics.TrackTableFilter("Yardimli", _savedFlags.Assisted == YES ? "Evet" : _savedFlags.Assisted == NO ? "Hayir" : "Farketmez");
            Binding.DispatchByTag("TableList", FilterTableList(GlobalModel.sortedTableList));
        }

        /// <summary>
        /// Drops unsaved flag edits by reloading them from Storage; the bet range is left
        /// unchanged.
        /// </summary>
        public void ResetValues()
        {
            FilterFlags temp = GetTableFilterModel();
            TempFilterFlags = temp;
            Flags.Value = temp;
            _savedFlags = GetTableFilterModel();
            Changed.Value = false;
        }

        /// <summary>
        /// Returns a new object on each call. On the first run, with nothing stored, it stores and
        /// returns all-DOESNT_MATTER flags.
        /// </summary>
        public static FilterFlags GetTableFilterModel()
        {
            Dynamic param = Storage.Load<Dynamic>(TABLEFILTERPARAMKEY);
            if (param == null)
            {
                FilterFlags model = new FilterFlags();
                SaveTableFilterModel(model);
                return model;
            }
            else
            {
                // The keys m, c and a match the constructor order multiplied, coupled, assisted.
                return new FilterFlags(param.ToInt("m"), param.ToInt("c"), param.ToInt("a"));
            }
        }

        //kaydetme islemini yap
        public static void SaveTableFilterModel(FilterFlags model)
        {
            // Only the three flags are stored; the bet range and its index are not.
            Storage.Save(TABLEFILTERPARAMKEY, new Dynamic { ["m"] = model.Multiplied, ["c"] = model.Coupled, ["a"] = model.Assisted });
        }
    }
}
