/*
 * Builds support and resistance levels for each trading session from one-minute bid/ask volumetric
 * data. OnBarUpdate reacts only to the added volumetric series. While a bar lies inside the
 * current session window, it adds that bar's volume at each price into shared dictionaries. When a
 * new session starts, calculate_levels runs get_ressup, which finds a point of control and widens
 * a band around it until 62 percent of the session volume lies inside; the band is stored by
 * session date and the dictionaries are cleared. The stored band may be shifted when the new
 * session opens far outside it, and draw_stuff then chooses the rectangles, lines and plot values
 * to draw.
 */
namespace NinjaTrader.NinjaScript.Indicators.ZennoLor {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Timers;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml.Serialization;
    using NinjaTrader.Cbi;
    using NinjaTrader.Data;
    using NinjaTrader.Gui;
    using NinjaTrader.Gui.Chart;
    using NinjaTrader.Gui.SuperDom;
    using NinjaTrader.Gui.Tools;
    using NinjaTrader.NinjaScript;
    using NinjaTrader.NinjaScript.BarsTypes;
    using NinjaTrader.NinjaScript.DrawingTools;
    using NinjaTrader.Vendor;
    using RensaLio;

    /// <summary>
    /// The level state in the fields below carries over from bar to bar. calculate_levels empties
    /// the price dictionaries once per session, after the levels have been stored in levels.
    /// </summary>
    public class EdgeMinder : Indicator
    {
        /// <summary>
        /// These six times are offsets from midnight on one timeline that starts at start1. Times
        /// earlier than start1 are pushed past 24 hours, so an evening-to-afternoon session keeps
        /// rising offsets.
        /// </summary>
        private TimeSpan start1;
        private TimeSpan end1;
        private TimeSpan start2;
        private TimeSpan end2;
        private TimeSpan start3;
        private TimeSpan end3;
        private Instrument instrument;

        /// <summary>
        /// Total volume traded at each price during the current session, keyed by the price's
        /// ToString text; every lookup has to build its key the same way.
        /// </summary>
        private Dictionary<string, double> d_prices;
        /// <summary>
        /// Number of volumetric bars in the current session that had non-zero volume at each price,
        /// keyed like d_prices.
        /// </summary>
        private Dictionary<string, int> d_price_actions;
        /// <summary>
        /// Time of the latest bar that traded each price, keyed by the rounded double price;
        /// get_max_volume_price uses it to favour recently traded prices.
        /// </summary>
        private Dictionary<double, DateTime> d_price_times;
        /// <summary>
        /// Stored levels per session, keyed by a yyyy/MM/dd date string, each holding a
        /// "resistance" and a "support" entry; an entry is replaced when the same date is stored
        /// again.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> levels;
        private double resistance;
        private double support;
        private double max_volume_price;
        private string pubnubChannel;
        /// <summary>
        /// Running sum of the primary volume of every collected bar; it is not reset between
        /// sessions.
        /// </summary>
        private double total_volume = 0.0;
        private bool uploaded = false;
        private SessionIterator sessionIterator;
        private string DataSeriesName;
        private DateTime nextDownload;
        private bool loaded;
        private SimpleFont message_TextFont;
        private DateTime start_of_today;
        public int NewsBrush = 5;
        private string LevelsUrl;
        private bool its_the_same_day_and_session_waiting_to_begin = false;
        private int BarTypeValue = 1;
        private string PubNubPublishKey = "YOUR_PUBNUB_PUBLISH_KEY";
        private string PubNubSubscribeKey = "YOUR_PUBNUB_SUBSCRIBE_KEY";
        private string PubNubSecretKey = "YOUR_PUBNUB_SECRET_KEY";
        /// <summary>
        /// Reset to false at each session change; it is never passed to draw_stuff, which takes its
        /// own ignore_open argument.
        /// </summary>
        private bool ignore_start_open;
        /// <summary>
        /// Half the height of each drawn level rectangle, also used as a buffer around shifted
        /// levels; it is set to three ticks in Configure.
        /// </summary>
        private double rect_thickness;
        private double sellline;
        private double buyline;
        private double CurrentDayClose;
        private double CurrentDayOpen;
        private double CurrentDayHigh;
        private double CurrentDayLow;
        /// <summary>
        /// Bounds of the session whose volume is currently being collected; they are moved forward
        /// only after the closing session's levels are stored.
        /// </summary>
        private DateTime calculatedSessionBegin;
        private DateTime calculatedSessionEnd;

        /// <summary>
        /// One row per session change, holding the first bar's date and close plus the prior high
        /// and low read from PriorDayRangeOHLC at that moment.
        /// </summary>
        private class PrevOHLC_ListRow
        {
            public DateTime CurrDateTime;
            public double CurrClose;
            public double PrevHigh;
            public double PrevLow;

            public PrevOHLC_ListRow(DateTime currDateTime, double currClose, double prevHigh, double prevLow)
            {
                this.CurrDateTime = currDateTime;
                this.CurrClose = currClose;
                this.PrevHigh = prevHigh;
                this.PrevLow = prevLow;
            }
        }

        /// <summary>
        /// Grows by one row at each session change and is never trimmed; the newest row is the one
        /// read by the above-and-beyond checks.
        /// </summary>
        private List<PrevOHLC_ListRow> PrevOHLC_List = new List<PrevOHLC_ListRow>();

        /// <summary>
        /// Resets the levels to zero and empties the three price dictionaries. OnBarUpdate relies
        /// on reading the just-stored levels back from levels afterwards.
        /// </summary>
        private void clear_variables()
        {
            resistance = 0;
            support = 0;
            d_prices.Clear();
            d_price_times.Clear();
            d_price_actions.Clear();
        }

        /// <summary>
        /// Registers the vendor license check unless the machine name is one of the two listed. The
        /// callback returns false for forex instruments and true for all others.
        /// </summary>
        public EdgeMinder()
        {
            if (Environment.MachineName != "DEV-MACHINE-01" && Environment.MachineName != "DEV-MACHINE-02")
                VendorLicense("ZennoLor", "EdgeMinder", "https://em.vendor.example/product/edgeminder",
                    "support@vendor.example", () =>
                    {
                        if ((Instrument.MasterInstrument.InstrumentType == InstrumentType.Forex))
                        {
                            return false;
                        }

                        return true;
                    }
                );
        }

        /// <summary>
        /// SetDefaults fills the defaults and the six plots, Configure picks the volumetric data
        /// series and the session windows, and DataLoaded builds the session iterator over the
        /// loaded bars.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == NinjaTrader.NinjaScript.State.SetDefaults)
            {
                Description = @"Creates Edges for the people";
                Name = "ZennoLor EdgeMinder";
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DisplayInDataBox = true;
                DrawOnPricePanel = true;
                DrawHorizontalGridLines = true;
                DrawVerticalGridLines = true;
                PaintPriceMarkers = true;
                ScaleJustification = NinjaTrader.Gui.Chart.ScaleJustification.Right;
                //Disable this property if your indicator requires custom values that cumulate with each new market data event. 
                //See Help Guide for additional information.
                IsSuspendedWhileInactive = true;
                // The properties below are hidden from the property grid and not serialized, so
                // these defaults are the values the rest of the code sees.
                UseFrequentPoc = true;
                LevelsUrl = "https://app.vendor.example";
                DrawLikeEdgeMinder = true;
                UploadLevels = false;
                UploadEachSession = false;
                Debug = false;

                message_TextFont = new SimpleFont("Verdana", 10.0);
                pubnubChannel = "";
                total_volume = 0;

                uploaded = false;
                d_prices = new Dictionary<string, double>();
                d_price_times = new Dictionary<double, DateTime>();
                d_price_actions = new Dictionary<string, int>();
                levels = new Dictionary<string, Dictionary<string, double>>();
                resistance = 0;
                support = 0;
                max_volume_price = 0;

                // Plot order matters: Values[2] (Resist) and Values[3] (Supp) are the series
                // filled by draw_lines and exposed as BuyLine and SellLine.
                AddPlot(Brushes.Purple, "TrResist");
                AddPlot(Brushes.Gold, "TrSupp");
                AddPlot(Brushes.Purple, "Resist");
                AddPlot(Brushes.LawnGreen, "Supp");
                AddPlot(Brushes.Green, "MaxVolumePrice");
                AddPlot(Brushes.Green, "NewsLines");
                // Range is the period passed to PriorDayRangeOHLC when each session's prior high
                // and low are recorded.
                Range = 30;
                UseAboveNBeyond = true;
            }
            else if (State == NinjaTrader.NinjaScript.State.Configure)
            {
                // Micro contract names are mapped to their full-size names, so the volumetric
                // series is loaded from the full-size contract; an "MNQ" name becomes "NQ", "MES"
                // becomes "ES" and "MYM" becomes "YM".
                DataSeriesName = BarsArray[0].Instrument.FullName;

                if (DataSeriesName.Contains("MNQ"))
                {
                    DataSeriesName = DataSeriesName.Replace("MNQ", "NQ");
                }

                if (DataSeriesName.Contains("MES"))
                {
                    DataSeriesName = DataSeriesName.Replace("MES", "ES");
                }

                if (DataSeriesName.Contains("MYM"))
                {
                    DataSeriesName = DataSeriesName.Replace("MYM", "YM");
                }

                // Only kept for logging; the volumetric series below always uses one-minute bars
                // whatever the chart period is.
                BarTypeValue = BarsArray[0].BarsPeriod.Value;

                log("BarsArray[0].BarsPeriod: {0}", BarsArray[0].BarsPeriod.Value);
                // This becomes BarsArray[1] and BarsInProgress 1, with bid/ask delta and a
                // ticks-per-level of 1, so each price level holds one tick.
                AddVolumetric(DataSeriesName, BarsPeriodType.Minute, 1, VolumetricDeltaType.BidAsk, 1);

                // Each call checks whether the chart's instrument matches the symbol and, if so,
                // overwrites the six session times. When a symbol appears more than once, as NG
                // does, the last matching call wins.
                AddSessionInfo(@"6A", 18, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"6B", 18, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"6C", 18, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"6E", 18, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"6S", 18, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"CL", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 14, 30);
                AddSessionInfo(@"HO", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 14, 30);
                AddSessionInfo(@"NG", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 14, 30);
                AddSessionInfo(@"RB", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 14, 30);
                AddSessionInfo(@"GC", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 13, 00);
                AddSessionInfo(@"SI", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 13, 00);
                AddSessionInfo(@"HG", 18, 0, 9, 0, 0, 0, 0, 0, 9, 0, 13, 00);
                AddSessionInfo(@"ZC", 20, 0, 9, 0, 0, 0, 0, 0, 9, 30, 14, 15);
                AddSessionInfo(@"ZM", 20, 0, 9, 0, 0, 0, 0, 0, 9, 30, 14, 15);
                AddSessionInfo(@"ZO", 20, 0, 9, 0, 0, 0, 0, 0, 9, 30, 14, 15);
                AddSessionInfo(@"ZS", 20, 0, 9, 0, 0, 0, 0, 0, 9, 30, 14, 15);
                AddSessionInfo(@"ZW", 20, 0, 9, 0, 0, 0, 0, 0, 9, 30, 14, 15);
                AddSessionInfo(@"EMD", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"ES", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"MES", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"NQ", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"NG", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"MNQ", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"RTY", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"TF", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"YM", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"MYM", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"NKD", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"ZB", 21, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"ZF", 21, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"ZN", 21, 0, 2, 0, 2, 0, 8, 20, 8, 20, 15, 0);
                AddSessionInfo(@"FDAX", 2, 0, 16, 0, 2, 0, 16, 0, 2, 0, 16, 0);
                AddSessionInfo(@"FSEX", 2, 0, 16, 0, 2, 0, 16, 0, 2, 0, 16, 0);
                AddSessionInfo(@"AUDUSD", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"EURCHF", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"EURGBP", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"EURJPY", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"EURUSD", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"GBPUSD", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"USDCAD", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"USDCHF", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);
                AddSessionInfo(@"USDJPY", 21, 0, 2, 0, 2, 0, 9, 30, 9, 30, 16, 15);

                // These two entries match by instrument type rather than name, through the "+"
                // prefix checked in AddSessionInfo, and give stocks and indices a 9:30 to 16:15
                // third window.
                AddSessionInfo(@"+Stock", 0, 0, 0, 0, 0, 0, 0, 0, 9, 30, 16, 15);
                AddSessionInfo(@"+Index", 0, 0, 0, 0, 0, 0, 0, 0, 9, 30, 16, 15);

                // For a tick size of 0.25 this is 0.75, so each level rectangle spans 1.5 points.
                rect_thickness = TickSize * 3.0;
            }
            else if (State == NinjaTrader.NinjaScript.State.DataLoaded)
            {
                // The iterator is built on the primary bars; OnBarUpdate advances it with
                // GetNextSession at each first bar of a session.
                sessionIterator = new SessionIterator(Bars);
            }
            else if (State == NinjaTrader.NinjaScript.State.Terminated)
            {
            }
        }

        /// <summary>
        /// Converts a dollar amount per contract into price points through the point value. With a
        /// point value of 50, 150 dollars is 3 points, so a price of 4500 becomes 4503.
        /// </summary>
        private double DollarsAbove(double dollars, double price)
        {
            double result;
            result = dollars / Instrument.MasterInstrument.PointValue;
            log("dollars: {0}, price: {1}, pointvalue: {2}, dollars / pointvalue: {3}, TickSize: {4}, Result: {5}, newprice: {6}", dollars, price, Instrument.MasterInstrument.PointValue, dollars / Instrument.MasterInstrument.PointValue, TickSize, result, price + result);
            return price + result;
        }

        /// <summary>
        /// Mirror of DollarsAbove: with a point value of 50, 50 dollars below 4500 gives 4499.
        /// </summary>
        private double DollarsBelow(double dollars, double price)
        {
            double result;
            result = dollars / Instrument.MasterInstrument.PointValue;
            log("dollars: {0}, price: {1}, pointvalue: {2}, dollars / pointvalue: {3}, TickSize: {4}, Result: {5}, newprice: {6}", dollars, price, Instrument.MasterInstrument.PointValue, dollars / Instrument.MasterInstrument.PointValue, TickSize, result, price - result);
            return price - result;
        }

        /// <summary>
        /// Puts a clock time on the start1 timeline: any time earlier than start1 is moved 24 hours
        /// later, so start1 must already be set before this is called.
        /// </summary>
        private TimeSpan setTime(int start_hour, int start_min)
        {
            TimeSpan tmp = new TimeSpan(start_hour, start_min, 0);
            if (tmp < start1)
            {
                tmp = tmp.Add(new TimeSpan(24, 0, 0));
            }
            return tmp;
        }

        /// <summary>
        /// Only the call whose symbol matches the instrument's master name, or "+" plus its
        /// instrument type, changes any state. The order of the assignments below matters because
        /// setTime reads start1.
        /// </summary>
        private void AddSessionInfo(string symbol, int start1_hour, int start_min1, int end1_hour, int end_min1, int start2_hour, int start_min2, int end2_hour, int end_min2, int start3_hour, int start_min3, int end3_hour, int end_min3)
        {
            if (((Instrument.MasterInstrument.Name == symbol) || (@"+" + Instrument.MasterInstrument.InstrumentType.ToString() == symbol)))
            {
                start1 = new TimeSpan(start1_hour, start_min1, 0);
                // A start hour before 18 that is not midnight counts as the next day. FDAX's 2:00
                // becomes 26:00; ES's 21:00 stays; a 0:00 start stays at zero.
                if (start1_hour < 18 && start1_hour != 0)
                {
                    start1 = start1.Add(new TimeSpan(24, 0, 0));
                }

                // For ES, start1 is 21:00, so end1 and start2 at 2:00 become 26:00, end2 and
                // start3 at 9:30 become 33:30, and end3 at 16:15 becomes 40:15.
                end1 = setTime(end1_hour, end_min1);

                start2 = setTime(start2_hour, start_min2);
                end2 = setTime(end2_hour, end_min2);

                start3 = setTime(start3_hour, start_min3);
                end3 = setTime(end3_hour, end_min3);
                log("Times {0} {1} {2} {3} {4} {5}", start1, end1, start2, end2, start3, end3);
            }
        }

        /// <summary>
        /// Returns pubnubChannel when it is not null, otherwise the primary instrument's full name;
        /// if reading either throws, the exception is printed and an empty name is returned.
        /// </summary>
        private string get_subsname()
        {
            string name = "";

            try
            {

                if ((this.pubnubChannel != null))
                {
                    name = this.pubnubChannel;
                }
                else
                {
                    name = this.BarsArray[0].Instrument.FullName;
                }

            }
            catch (Exception ex)
            {
                this.Print(ex);
            }

            this.log("name is: {0}", name);
            return name;
        }

        /// <summary>
        /// Adds the current volumetric bar's volume at every price from its high down to its low
        /// into the session dictionaries. It must run only while BarsInProgress is 1, because it
        /// indexes BarsArray[1] with CurrentBar. The return value is always true.
        /// </summary>
        private bool get_all_price_volume_pairs_for_current_bar()
        {
            // Step between visited prices: the tick size, but never below 0.001.
            double rng = ((Bars.Instrument.MasterInstrument.TickSize >= 0.0010000) ? Bars.Instrument.MasterInstrument.TickSize : 0.0010);

            // Prices are rounded to four decimals so that the string keys match those built in
            // get_max_volume_price and get_ressup.
            double high = Math.Round(Bars.GetHigh(CurrentBar), 4);
            double low = Math.Round(Bars.GetLow(CurrentBar), 4);
            double max_vol = 0;
            total_volume += Bars.GetVolume(CurrentBar);

            // The cast result is not checked here; OnBarUpdate returns early when it is null
            // before calling this method.
            VolumetricBarsType volBarsType = BarsArray[1].BarsType as VolumetricBarsType;
            // The maximum volume read here lands in max_vol, which nothing below reads.
            volBarsType.Volumes[CurrentBar].GetMaximumVolume(null, out max_vol);

            // With a high of 4500.25, a low of 4499.75 and a step of 0.25, this visits 4500.25,
            // 4500.00 and 4499.75; p is rounded each pass so repeated subtraction does not drift
            // off the tick grid.
            for (double p = high; p >= low; p -= rng)
            {
                p = Math.Round(p, 4);
                double v = volBarsType.Volumes[CurrentBar].GetTotalVolumeForPrice(p);
                // Prices with zero volume are skipped, so the dictionaries hold only prices that
                // traded and can have gaps inside the bar's range.
                if (v != 0)
                {
                    // An existing price gets its volume added, its bar count increased and its
                    // last-traded time moved to this bar; a new price starts at this bar's volume,
                    // a count of 1 and this bar's time.
                    if (d_prices.ContainsKey(p.ToString()))
                    {
                        d_prices[p.ToString()] = d_prices[p.ToString()] + v;
                        d_price_actions[p.ToString()] = d_price_actions[p.ToString()] + 1;
                        d_price_times[p] = Bars.GetTime(CurrentBar);
                    }
                    else
                    {
                        d_prices.Add(p.ToString(), v);
                        d_price_actions[p.ToString()] = 1;
                        d_price_times.Add(p, Bars.GetTime(CurrentBar));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the session's chosen point of control and outputs the lowest and highest traded
        /// prices. d_prices must not be empty, or First() throws; get_ressup checks this first. The
        /// chosen price is also stored in max_volume_price.
        /// </summary>
        private double get_max_volume_price(IEnumerable<double> volume_to_use, out double min_price, out double max_price)
        {
            // Same step rule as in get_all_price_volume_pairs_for_current_bar, used for the
            // neighbour searches below.
            double rng = ((Bars.Instrument.MasterInstrument.TickSize >= 0.0010000) ? Bars.Instrument.MasterInstrument.TickSize : 0.0010);

            // The keys are strings, so they are sorted by the prices they hold, not as text, where
            // "10.5" would sort before "9.75".
            IOrderedEnumerable<KeyValuePair<string, double>> sortedDict = from entry in d_prices orderby Convert.ToDouble(entry.Key) select entry;

            // After sorting by price, the first entry is the lowest traded price and the last
            // entry is the highest.
            KeyValuePair<string, double> x = sortedDict.First();
            min_price = Convert.ToDouble(x.Key);

            KeyValuePair<string, double> y = sortedDict.Last();
            max_price = Convert.ToDouble(y.Key);

            // The plain point of control is the price with the highest total volume. On a tie, the
            // highest price is chosen.
            max_volume_price = Convert.ToDouble((sortedDict.OrderBy(_ => _.Value).Last()).Key);

            // With UseFrequentPoc off, the plain highest-volume price is returned. It defaults to
            // on in SetDefaults and is hidden from the grid.
            if (UseFrequentPoc == false)
            {
                log("Not using frequent PoC, returning max_volume_price: {0}", max_volume_price);
                return max_volume_price;
            }

            // Only prices whose volume is at or above the 98th percentile of all per-price volumes
            // stay as candidates, sorted by volume ascending; the last one, with the most volume,
            // is the starting choice.
            double percentile_98 = RalritorMath.Percentile(volume_to_use, 0.98);
            IOrderedEnumerable<KeyValuePair<string, double>> new_sorted_dict = (from entry in sortedDict where (entry.Value >= percentile_98) orderby entry.Value select entry);
            KeyValuePair<string, double> current_max_volume_pair = new_sorted_dict.Last();
            double current_max_volume = current_max_volume_pair.Value;
            double current_max_volume_price = Convert.ToDouble(current_max_volume_pair.Key);

            // The TimeSpan constructor reads these five values as days, hours, minutes, seconds
            // and milliseconds, so the starting bound is about the year number in days, which is
            // longer than any gap between bars of the collected session.
            TimeSpan max_time_between = (new TimeSpan(this.Time[0].Year, this.Time[0].Month, this.Time[0].Day, this.Time[0].Hour, this.Time[0].Minute));
            // A single candidate is returned as is, without the recency comparison.
            if (new_sorted_dict.Count() == 1)
            {
                return current_max_volume_price;
            }
            // Among the candidates, the one whose last trade is closest to the current bar wins.
            // The comparison is strict, so on equal gaps the earlier candidate in ascending volume
            // order is kept.
            foreach (KeyValuePair<string, double> pair in new_sorted_dict)
            {
                var i = Convert.ToDouble(pair.Key);
                double temp_upper = 0;
                double multiplier = rng;
                int count = 0;
                // Searches upward for the nearest stored price above the candidate, stepping by
                // rng. A missing key makes the dictionary indexer throw, and the catch widens the
                // step; the search gives up after about 100 tries.
                while (true)
                {
                    try
                    {
                        temp_upper = ((Math.Round(i + multiplier, 4) > max_price) ? (0) : (d_prices[Math.Round(i + multiplier, 4).ToString()]));
                        break;
                    }
                    catch (Exception)
                    {
                        multiplier = Math.Round(multiplier + rng, 4);
                    }
                    if (count > 100)
                    {
                        break;
                    }
                    count++;
                }

                double temp_lower = 0;
                multiplier = rng;
                count = 0;
                // The matching search on the lower side, with the same limit of about 100 tries.
                while (true)
                {
                    try
                    {
                        temp_lower = ((Math.Round(i - multiplier, 4) < min_price) ? (0) : (d_prices[Math.Round(i - multiplier, 4).ToString()]));
                        break;
                    }
                    catch (Exception)
                    {
                        multiplier = Math.Round(multiplier - rng, 4);
                    }
                    if (count > 100)
                    {
                        break;
                    }
                    count++;
                }

                // The gap between the current bar and the candidate's last traded time, taken from
                // d_price_times.
                var time_between = (Bars.GetTime(CurrentBar) - d_price_times[i]);
                if (time_between.CompareTo(max_time_between) < 0)
                {
                    current_max_volume = (pair.Value);
                    current_max_volume_price = i;
                    max_time_between = time_between;

                }
            }
            // The winner is kept in the field as well as returned; get_ressup assigns the returned
            // value to the same field again.
            max_volume_price = current_max_volume_price;
            log("\tmin_price: " + min_price + " max_price: " + max_price + "\n\tmax_volume_price: " + current_max_volume_price + " with volume: " + current_max_volume);
            return current_max_volume_price;
        }

        /// <summary>
        /// Steps one tick down, rounded to four decimals, unless that would go below min_price, in
        /// which case j is returned unchanged; the loops that call it rely on that to stop at the
        /// edge.
        /// </summary>
        private double decrease(double j, double min_price)
        {
            return ((Math.Round(j - TickSize, 4) < min_price) ? (j) : (Math.Round(j - TickSize, 4)));
        }

        /// <summary>
        /// Steps one tick up, rounded to four decimals, unless that would pass max_price, in which
        /// case i is returned unchanged.
        /// </summary>
        private double increase(double i, double max_price)
        {
            return ((Math.Round(i + TickSize, 4) > max_price) ? (i) : (Math.Round(i + TickSize, 4)));
        }

        /// <summary>
        /// Widens a band outward from the point of control until it holds 62 percent of the
        /// session's volume, then saves the band's upper edge as resistance and its lower edge as
        /// support. Nothing happens when no volume was collected, so the levels keep their earlier
        /// values.
        /// </summary>
        private void get_ressup()
        {
            if (d_prices.Count == 0)
            {
                return;
            }
            var volume_to_use = new List<double>();
            // The per-price volumes sorted ascending become the sample that get_max_volume_price
            // takes its 98th percentile from.
            IOrderedEnumerable<KeyValuePair<string, double>> sortedDict = from entry in d_prices orderby entry.Value select entry;
            foreach (KeyValuePair<string, double> pair in sortedDict)
            {
                volume_to_use.Add(pair.Value);
            }

            double total_from_end = sortedDict.Sum(x => x.Value);
            // The volume target: a session with 10,000 contracts traded in total stops widening
            // once about 6,200 are inside the band.
            double percentage = (total_from_end * 0.62);
            double min_price = 0;
            double max_price = 0;
            max_volume_price = get_max_volume_price(volume_to_use, out min_price, out max_price);

            // Both values are overwritten from the band edges when the loop ends, so these
            // starting values only hold during the loop.
            support = 99999999;
            resistance = 0;
            double accumulated_volume = 0.0;
            // Both edges start at the point of control, so on the first pass the volume at that
            // price is what one_above and one_below read.
            double temp_resistance = max_volume_price;
            double temp_support = max_volume_price;

            var loop_count = 0;
            // Each pass compares the volume of the next two ticks beyond each edge and takes in
            // the larger side. The loop ends when the target is reached, when neither one nor two
            // ticks on the chosen side still fit under the target, or after a million passes.
            while (accumulated_volume < percentage)
            {
                if (accumulated_volume <= percentage)
                {
                    double one_above = 0.0, one_above_tick_size = 0.0, one_below_tick_size = 0.0, one_below = 0.0;
                    double two_above = 0.0, two_below = 0.0;
                    // Before each comparison, both edges are moved past prices that never traded,
                    // stopping at max_price or min_price.
                    while (temp_resistance < max_price && d_prices.ContainsKey(temp_resistance.ToString()) == false)
                    {
                        temp_resistance = increase(temp_resistance, max_price);
                    }

                    while (d_prices.ContainsKey(temp_support.ToString()) == false && temp_support > min_price)
                    {
                        temp_support = decrease(temp_support, min_price);
                    }

                    // The volume one tick beyond the edge counts only when that price is still
                    // inside the traded range and was traded.
                    if (temp_resistance < max_price)
                    {
                        one_above_tick_size = ((temp_resistance + TickSize <= max_price && d_prices.ContainsKey((temp_resistance + TickSize).ToString())) ? (d_prices[(temp_resistance + TickSize).ToString()]) : (0));
                    }

                    // An edge that has reached the top or bottom of the range contributes zero, so
                    // the other side wins the comparison.
                    one_above = ((temp_resistance < max_price) ? (d_prices[temp_resistance.ToString()]) : (0));
                    one_below = ((temp_support > min_price) ? (d_prices[temp_support.ToString()]) : (0));

                    if (temp_support > min_price)
                    {
                        one_below_tick_size = ((temp_support - TickSize >= min_price && d_prices.ContainsKey((temp_support - TickSize).ToString())) ? (d_prices[(temp_support - TickSize).ToString()]) : (0));
                    }

                    // These pair sums decide the side. With 400 at the edge and 300 one tick
                    // above, against 500 and 100 below, the upper sum of 700 beats 600 and the
                    // band grows upward.
                    two_above = one_above + one_above_tick_size;
                    two_below = one_below + one_below_tick_size;

                    // Any non-empty session keeps at least one of these true, so the branch below
                    // runs on each pass.
                    if ((temp_resistance <= max_price || temp_support >= min_price))
                    {
                        // Upward growth needs at least two ticks of room below max_price;
                        // otherwise the band grows down instead, taking one tick and a second one
                        // if it still fits.
                        if (two_above > two_below)
                        {
                            if (temp_resistance < max_price - TickSize)
                            {
                                // Both ticks are taken if they fit under the target, otherwise
                                // only the nearer one; if even that overshoots, the loop ends with
                                // the band as it is.
                                if (accumulated_volume + two_above <= percentage)
                                {
                                    accumulated_volume += two_above;
                                    temp_resistance = increase(temp_resistance, max_price);
                                    temp_resistance = increase(temp_resistance, max_price);
                                }
                                else
                                {
                                    if (accumulated_volume + one_above <= percentage)
                                    {
                                        accumulated_volume += one_above;
                                        temp_resistance = increase(temp_resistance, max_price);
                                    }
                                    else
                                    {
                                        // Stopping here, rather than overshooting, means the band
                                        // can hold a little less than 62 percent of the volume.
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                accumulated_volume += one_below;
                                temp_support = decrease(temp_support, min_price);
                                if (accumulated_volume + one_below_tick_size <= percentage)
                                {
                                    accumulated_volume += one_below_tick_size;
                                    temp_support = decrease(temp_support, min_price);
                                }
                            }
                        }
                        else if (two_below >= two_above)
                        {
                            // Ties go downward. Growth downward needs at least two ticks of room
                            // above min_price, otherwise the band grows up by one tick and a
                            // second if it fits.
                            if (temp_support > min_price + TickSize)
                            {
                                if (accumulated_volume + two_below <= percentage)
                                {
                                    accumulated_volume += two_below;
                                    temp_support = decrease(temp_support, min_price);
                                    temp_support = decrease(temp_support, min_price);
                                }
                                else
                                {
                                    if (accumulated_volume + one_below <= percentage)
                                    {
                                        accumulated_volume += one_below;
                                        temp_support = decrease(temp_support, min_price);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                accumulated_volume += one_above;
                                temp_resistance = increase(temp_resistance, max_price);
                                if (accumulated_volume + one_above_tick_size <= percentage)
                                {
                                    accumulated_volume += one_above_tick_size;
                                    temp_resistance = increase(temp_resistance, max_price);
                                }
                            }
                        }
                    }
                }
                else
                {
                    log("Volume limit reached. Breaking out");
                    break;
                }

                // Hard cap on passes for the case where neither edge can move and the target is
                // never reached.
                if ((loop_count + 1) > 1000000)
                {
                    log("####################Exiting Endless loop#####################");
                    break;
                }
                loop_count += 1;
            }
            // The final edges become the session's levels; calculate_levels stores them by date.
            resistance = temp_resistance;
            support = temp_support;
        }

        /// <summary>
        /// Drawing tags are plain strings, so removing a tag removes whatever object was last drawn
        /// under it.
        /// </summary>
        private void clear_drawing(string tag)
        {
            this.RemoveDrawObject(tag);
        }

        /// <summary>
        /// Draws the level rectangles across the span between the two times. Lines and plot values
        /// are added only on the bar one minute before the session end and only when all three
        /// levels are non-zero. reverse_supp draws only the support level, reverse_res only the
        /// resistance level, and neither flag draws both.
        /// </summary>
        private void draw_lines(DateTime start, DateTime end, bool reverse_supp, bool reverse_res)
        {
            // This is the number of bars back to the current session's start, since start may be a
            // session end or a projected time. The plot values from that bar up to the current bar
            // are filled with the level.
            var atDaysStart = (CurrentBar - Bars.GetBar(calculatedSessionBegin)) - 1;

            if (reverse_supp == true)
            {
                // The rectangle tag carries the start time, so every session keeps its own
                // rectangle; reusing a tag makes the platform update that object rather than add
                // one. The rectangle reaches rect_thickness above and below the level, at opacity
                // 60.
                Draw.Rectangle(this, "Resist2Rect_" + start.ToString(), false, end, support - rect_thickness, start, support + rect_thickness, Plots[2].Brush, Plots[2].Brush, 60);
                // Time[0] must equal the session end minus one minute exactly, so the line and
                // plot values appear only when the bar stamped one minute before the close is
                // processed.
                if (Time[0].CompareTo(calculatedSessionEnd.AddMinutes(-1)) == 0 && resistance != 0 && support != 0 && max_volume_price != 0)
                {
                    Draw.Line(this, "Resist2", false, end, support, start, support, Plots[2].Brush, Plots[2].DashStyleHelper, 3);
                    // Fills the plot from the current bar back through the session's first bar, so
                    // the plot shows the level flat across the whole session.
                    for (int i = 0; i <= atDaysStart; i++)
                    {
                        this.Values[2][i] = support;
                    }
                }
            }
            else if (reverse_res == true)
            {
                // Open above resistance: only the resistance level is drawn, in the Supp plot's
                // brush, and only Values[3] is filled.
                Draw.Rectangle(this, "Support2Rect_" + start.ToString(), false, end, resistance - rect_thickness, start, resistance + rect_thickness, Plots[3].Brush, Plots[3].Brush, 60);
                if (Time[0].CompareTo(calculatedSessionEnd.AddMinutes(-1)) == 0 && resistance != 0 && support != 0 && max_volume_price != 0)
                {
                    Draw.Line(this, "Support2", false, end, resistance, start, resistance, Plots[3].Brush, Plots[3].DashStyleHelper, 3);
                    for (int i = 0; i <= atDaysStart; i++)
                    {
                        this.Values[3][i] = resistance;
                    }
                }
            }
            else
            {
                log("Draw Normal");
                // Normal case: both levels get a rectangle and, at the last minute of the session,
                // a line under the fixed tags "Resist2" and "Support2", so only the latest pair of
                // lines stays on the chart.
                Draw.Rectangle(this, "Resist2Rect_" + start.ToString(), false, end, resistance - rect_thickness, start, resistance + rect_thickness, Plots[2].Brush, Plots[2].Brush, 60);
                Draw.Rectangle(this, "Support2Rect_" + start.ToString(), false, end, support - rect_thickness, start, support + rect_thickness, Plots[3].Brush, Plots[3].Brush, 60);
                if (Time[0].CompareTo(calculatedSessionEnd.AddMinutes(-1)) == 0 && resistance != 0 && support != 0 && max_volume_price != 0)
                {
                    Draw.Line(this, "Resist2", false, end, resistance, start, resistance, Plots[2].Brush, Plots[2].DashStyleHelper, 3);
                    Draw.Line(this, "Support2", false, end, support, start, support, Plots[3].Brush, Plots[3].DashStyleHelper, 3);

                    for (int i = 0; i <= atDaysStart; i++)
                    {
                        this.Values[2][i] = resistance;
                        this.Values[3][i] = support;
                    }
                }
            }
        }
        /// <summary>
        /// Maps a time to a bar index. DateTime.MinValue maps to 0. When the bar found is earlier
        /// than the requested time, the index is moved 20 bars later.
        /// </summary>
        private int Bars_GetBar(DateTime time)
        {
            if (time == DateTime.MinValue)
                return 0;

            int barIdx = Bars.GetBar(time);
            // Time is indexed in bars ago, so CurrentBar minus barIdx reads the bar at absolute
            // index barIdx.
            if (Time[CurrentBar - barIdx] < time)
            {
                int aggregationPeriod = 20;
                barIdx = barIdx + aggregationPeriod;
            }
            return barIdx;
        }

        /// <summary>
        /// True when the current bar is zero to two bars after the bar at start_of_today, and false
        /// before that bar or later.
        /// </summary>
        private bool within_first_bar()
        {
            var bar_difference = CurrentBar - Bars.GetBar(start_of_today);
            if (bar_difference < 0)
            {
                return false;
            }
            if (bar_difference <= 2)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Chooses the drawing mode from the current bar's open against the levels: below support
        /// draws support only, above resistance draws resistance only, otherwise both. ignore_open
        /// forces both. The second argument is passed to draw_lines as its start and the first as
        /// its end; the rectangles cover the span between them either way.
        /// </summary>
        private void draw_stuff(DateTime current, DateTime start, bool ignore_open = false)
        {
            if (Open[0] < support && ignore_open == false)
            {
                draw_lines(start, current, true, false);
            }
            else if (Open[0] > resistance && ignore_open == false)
            {
                draw_lines(start, current, false, true);
            }
            else
            {
                draw_lines(start, current, false, false);
            }
        }

        /// <summary>
        /// Checks the third, second and first windows in that order against the iterator's session
        /// bounds. Each branch returns the current local time plus that window's offset plus four
        /// hours; when no check passes, the third window is used.
        /// </summary>
        private DateTime getCurrentSessionBegin()
        {
            if (start3.CompareTo(sessionIterator.ActualSessionBegin) > 0
                && end3.CompareTo(sessionIterator.ActualSessionEnd) <= 0)
            {
                var now = System.DateTime.Now;
                var s = now.Add(start3);

                return s.AddHours(4);
            }
            if (start2.CompareTo(sessionIterator.ActualSessionBegin) > 0
                && end2.CompareTo(sessionIterator.ActualSessionEnd) <= 0)
            {
                var now = System.DateTime.Now;
                var s = now.Add(start2);
                return s.AddHours(4);
            }
            if (start1.CompareTo(sessionIterator.ActualSessionBegin) > 0
                && end1.CompareTo(sessionIterator.ActualSessionEnd) <= 0)
            {
                var now = System.DateTime.Now;
                var s = now.Add(start1);

                return s.AddHours(4);
            }

            var n = System.DateTime.Now;
            var s1 = n.Add(start3);
            return s1.AddHours(4);
        }

        /// <summary>
        /// Same order and fallback as getCurrentSessionBegin, built from the windows' end offsets
        /// instead.
        /// </summary>
        private DateTime getCurrentSessionEnd()
        {
            if (start3.CompareTo(sessionIterator.ActualSessionBegin) > 0
                && end3.CompareTo(sessionIterator.ActualSessionEnd) <= 0)
            {
                var now = System.DateTime.Now;
                var s = now.Add(end3);
                return s.AddHours(4);
            }
            if (start2.CompareTo(sessionIterator.ActualSessionBegin) > 0
                && end2.CompareTo(sessionIterator.ActualSessionEnd) <= 0)
            {
                var now = System.DateTime.Now;
                var s = now.Add(end2);
                return s.AddHours(4);
            }
            if (start1.CompareTo(sessionIterator.ActualSessionBegin) > 0
                && end1.CompareTo(sessionIterator.ActualSessionEnd) <= 0)
            {
                var now = System.DateTime.Now;
                var s = now.Add(end1);

                return s.AddHours(4);
            }
            var n = System.DateTime.Now;
            var s1 = n.Add(end3);
            return s1.AddHours(4);
        }

        /// <summary>
        /// Logs the call and returns false; neither argument changes what it does.
        /// </summary>
        internal bool Upload(bool overr = false, bool sendPubNub = true)
        {
            log("Upload()");
            bool is_ressupdone = false;
            return is_ressupdone;
        }

        /// <summary>
        /// These handlers only write the message to the log, which prints only when Debug is on.
        /// </summary>
        private void DisplayReturnMessage(string msg)
        {
            log("EdgeMaker: DisplayReturnMessage {0}", msg);
        }

        private void DisplaySubscribeDisconnectStatusMessage(string msg)
        {
            log("EdgeMaker: DisplaySubscribeDisconnectStatusMessage {0}", msg);
        }

        private void DisplaySubscribeReturnMessage(string msg)
        {
            log("EdgeMaker: DisplaySubscribeReturnMessage {0}", msg);
        }
        private void DisplaySubscribeConnectStatusMessage(string msg)
        {
            log("EdgeMaker: DisplaySubscribeConnectStatusMessage {0}", msg);
        }

        /// <summary>
        /// The one visible input; it must be at least 1 and is passed to PriorDayRangeOHLC at each
        /// session change.
        /// </summary>
        [NinjaScriptPropertyAttribute]
        [Display(Name = "Range", Description = "Range", GroupName = "NinjaScriptParameters", Order = 10)]
        [Range(1, int.MaxValue)]
        public int Range { get; set; }

        #region Properties
        /// <summary>
        /// Browsable(false) keeps these flags out of the property grid and XmlIgnore keeps them out
        /// of saved settings, so their values come from SetDefaults.
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        [Display(ResourceType = typeof(Custom.Resource), Name = "Upload Levels", GroupName = "NinjaScriptParameters", Order = 1)]
        public bool UploadLevels { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Upload Levels to each session (Warning: Can be slow)", GroupName = "NinjaScriptParameters", Order = 2)]
        [System.ComponentModel.Browsable(false)]
        [XmlIgnore]
        public bool UploadEachSession { get; set; }

        [XmlIgnore]
        [Display(ResourceType = typeof(Custom.Resource), Name = "Debug", GroupName = "NinjaScriptParameters", Order = 3)]
        [System.ComponentModel.Browsable(false)]
        public bool Debug { get; set; }

        [System.ComponentModel.Browsable(false)]
        [Display(ResourceType = typeof(Custom.Resource), Name = "Use Frequent PoC", GroupName = "NinjaScriptParameters", Order = 4)]
        [XmlIgnore]
        public bool UseFrequentPoc { get; set; }

        [Display(ResourceType = typeof(Custom.Resource), Name = "Draw Like EdgeMinder", GroupName = "NinjaScriptParameters", Order = 5)]
        [System.ComponentModel.Browsable(false)]
        [XmlIgnore]
        public bool DrawLikeEdgeMinder { get; set; }

        [XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        [Display(ResourceType = typeof(Custom.Resource), Name = "Use AboveNBeyond", GroupName = "NinjaScriptParameters", Order = 6)]
        public bool UseAboveNBeyond { get; set; }

        /// <summary>
        /// Exposes the Resist plot (Values[2]); after a reverse_supp draw it holds the support
        /// level instead.
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        public Series<double> BuyLine
        {
            get { return Values[2]; }
        }

        /// <summary>
        /// Exposes the Supp plot (Values[3]); after a reverse_res draw it holds the resistance
        /// level instead.
        /// </summary>
        [XmlIgnore]
        [System.ComponentModel.Browsable(false)]
        public Series<double> SellLine
        {
            get { return Values[3]; }
        }
        #endregion

        #region Logging

        /// <summary>

        /// Log the message if debug is turned on

        /// </summary>

        /// <param name="msg">The format of the msg.</param>

        /// <param name="args">The args to put into the msg.</param>

        protected void log(string msg, params Object[] args)
        {
            // Messages are stamped with the current bar's time; at bar 0 the last loaded bar's
            // time is used instead.
            if (Debug)
            {
                Print(Bars.GetTime(CurrentBar > 0 ? CurrentBar : Bars.Count - 1) + " Maker: " + DataSeriesName + ": " + String.Format(msg, args));
            }
        }

        /// <summary>

        /// Log the message if debug is turned on

        /// </summary>

        /// <param name="msg">The msg to log</param>

        protected void log(string msg)
        {
            if (Debug)
            {
                Print(Bars.GetTime(CurrentBar > 0 ? CurrentBar : Bars.Count - 1) + " Maker: " + DataSeriesName + ": " + msg);
            }
        }

        /// <summary>

        /// Nicely logs the exception.

        /// </summary>

        /// <param name="ex">The ex that you want to log.</param>

        protected void log_exception(Exception ex)
        {
            // Takes the line number of the top frame of the exception's stack trace; it comes out
            // as 0 when no line information is available.
            var st = new System.Diagnostics.StackTrace(ex, true);
            var frame = st.GetFrame(0);
            var line = frame.GetFileLineNumber();
            log("[" + line + "] " + ex);
        }

        #endregion

        /// <summary>
        /// Stores the current resistance and support under the key's yyyy/MM/dd date, replacing any
        /// earlier entry for that date. When both are zero nothing is stored, so callers that look
        /// the date up must handle a missing key.
        /// </summary>
        private void add_ressup_to_dict(DateTime key)
        {
            if (resistance == 0 && support == 0)
            {
                return;
            }
            Dictionary<string, double> tmp_levels_dict = new Dictionary<string, double>
            {
                { "resistance", resistance },
                { "support", support }
            };

            if (levels.ContainsKey(key.ToString("yyyy/MM/dd")) == false)
            {
                levels.Add(key.ToString("yyyy/MM/dd"), tmp_levels_dict);
                log("Added {0} to list, resistance: {1}, support: {2}\n\n", key, resistance, support);
            }
            else
            {
                levels[key.ToString("yyyy/MM/dd")] = tmp_levels_dict;
                log("Updated {0} to list, resistance: {1}, support: {2}\n\n", key, resistance, support);
            }
        }

        /// <summary>
        /// Order matters: the band is computed from the collected volume, stored under the session
        /// end's date, and only then are the dictionaries and levels cleared, ready for the next
        /// session.
        /// </summary>
        private void calculate_levels()
        {

            get_ressup();

            log("Calculate Levels");

            add_ressup_to_dict(calculatedSessionEnd);
            clear_variables();

        }

        /// <summary>
        /// When the open is above resistance, resistance serves as the support for the
        /// above-and-beyond test; otherwise support is used.
        /// </summary>
        private double get_anb_support()
        {
            if (Open[0] > resistance)
            {
                return resistance;
            }
            else
            {
                return support;
            }
        }

        /// <summary>
        /// When the open is below support, support serves as the resistance for the test; otherwise
        /// resistance is used.
        /// </summary>
        private double get_anb_resistance()
        {
            if (Open[0] < support)
            {
                return support;
            }
            else
            {
                return resistance;
            }
        }

        /// <summary>
        /// Days to the next session: 3 when the session ends on a Friday, else 1. The day name uses
        /// the invariant culture so the comparison works under any locale.
        /// </summary>
        private int GetNextSessionDay()
        {
            var dayname = calculatedSessionEnd.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture);
            if (dayname == "Friday")
            {
                return 3;
            }
            return 1;
        }

        /// <summary>
        /// Days back to the prior session: -3 when the session ends on a Monday, else -1.
        /// </summary>
        private int GetPrevSessionDay()
        {
            var dayname = calculatedSessionEnd.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture);
            if (dayname == "Monday")
            {
                return -3;
            }
            return -1;
        }

        /// <summary>
        /// True when the second-to-last volumetric bar falls on the same calendar date as the
        /// session the iterator holds.
        /// </summary>
        private bool IsInLastSession()
        {
            DateTime currBar = BarsArray[1].GetTime(Bars.Count - 2);

            if (currBar.ToString("yyyy/MM/dd") == sessionIterator.ActualSessionBegin.ToString("yyyy/MM/dd"))
            {
                log("We're at the last session: CurrentBar {0}, SessionBegin: {1}", BarsArray[1].GetTime(Bars.Count - 2), sessionIterator.ActualSessionBegin);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as the license callback: false for forex instruments, true otherwise.
        /// </summary>
        bool ig()
        {
            if (Instrument.MasterInstrument.InstrumentType == InstrumentType.Forex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs on each close of a one-minute volumetric bar. At a session change it finishes the
        /// old session's levels, applies the above-and-beyond shift, draws and uploads. It then
        /// collects volume for the current bar if it lies inside the session, and projects the
        /// levels onto the next session at the last minute of the final loaded session.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Primary-series updates are ignored, so Bars, CurrentBar, Open and Time below all
            // refer to the volumetric series.
            if (BarsInProgress != 1)
                return;

            if (Bars == null || CurrentBar < 0)
                return;

            if(Bars.IsFirstBarOfSession)
            {
                // The iterator is advanced before any bounds are read, so ActualSessionBegin and
                // ActualSessionEnd describe the session that has just started.
                sessionIterator.GetNextSession(Time[0], true);
                // On the first bar there is no earlier session to finish, so only the bounds are
                // recorded.
                if(CurrentBar == 0)
                {
                    calculatedSessionBegin = sessionIterator.ActualSessionBegin;
                    calculatedSessionEnd = sessionIterator.ActualSessionEnd;
                }
                else
                {
                    // This still uses the old calculatedSessionEnd, so the closing session's
                    // levels are stored under its own date before the bounds below move on.
                    calculate_levels();
                    // The session just closed is stored under the date of its
                    // calculatedSessionEnd, so this lookup must run before calculatedSessionEnd is
                    // moved to the new session. When add_ressup_to_dict skipped the store because
                    // both levels were zero, they stay zero.
                    if (levels.ContainsKey(calculatedSessionEnd.ToString("yyyy/MM/dd")))
                    {
                        support = levels[calculatedSessionEnd.ToString("yyyy/MM/dd")]["support"];
                        resistance = levels[calculatedSessionEnd.ToString("yyyy/MM/dd")]["resistance"];
                    }
                    ignore_start_open = false;
                    calculatedSessionBegin = sessionIterator.ActualSessionBegin;
                    calculatedSessionEnd = sessionIterator.ActualSessionEnd;
                    // Resets the two level plots to a width of one at each new session.
                    Plots[2].Width = 1;
                    Plots[3].Width = 1;
                    // Above-and-beyond rule: when the new session opens far outside the stored
                    // band, the band is moved so that the broken level becomes the opposite level
                    // and a new level is placed beyond the first bar's extreme.
                    if (UseAboveNBeyond == true)
                    {
                        buyline = 0;
                        sellline = 0;
                        // These come from the session's first one-minute bar, so the high and low
                        // are that bar's and not the whole day's.
                        CurrentDayClose = Close[0];
                        CurrentDayOpen = Open[0];
                        CurrentDayHigh = High[0];
                        CurrentDayLow = Low[0];

                        // The row is appended before the try block, which always reads the last
                        // row of the list.
                        PrevOHLC_List.Add(new PrevOHLC_ListRow(Time[0].Date, CurrentDayClose, this.PriorDayRangeOHLC(Range).PriorHigh[0], this.PriorDayRangeOHLC(Range).PriorLow[0]));

                        try
                        {
                            // Example: with support 4480, resistance 4500 and a 4520 open,
                            // get_anb_support returns 4500, the test level is 4500.75, and with a
                            // point value of 50 the 150-dollar limit is 4503.75, which the open
                            // clears.
                            double test_level = get_anb_support() + rect_thickness;
                            log("time[0]: {0},  CurrentDayOpen: {1}, CurrentDayHigh: {2}, EM_Support price: {3}, PrevDate: {4} PrevHigh: {5}", Time[0], CurrentDayOpen, CurrentDayHigh, test_level, PrevOHLC_List[PrevOHLC_List.Count - 1].CurrDateTime, PrevOHLC_List[PrevOHLC_List.Count - 1].PrevHigh);
                            // All three must hold. Continuing the example with a prior high of
                            // 4510 and a first-bar high of 4522, the sell line is 4523, support
                            // becomes 4500 and resistance becomes 4523.75.
                            if (CurrentDayOpen > DollarsAbove(150, test_level) && CurrentDayOpen > PrevOHLC_List[PrevOHLC_List.Count - 1].PrevHigh && CurrentDayOpen > resistance)
                            {
                                sellline = DollarsAbove(50, CurrentDayHigh);
                                support = resistance;
                                resistance = sellline + rect_thickness;

                                log("time[0]: {0}, Placing sell line above: {1}", Time[0], resistance);
                                // The shifted levels are written back under the prior session day,
                                // which is one day earlier, or three days earlier when the session
                                // ends on a Monday.
                                add_ressup_to_dict(calculatedSessionEnd.AddDays(GetPrevSessionDay()));
                            }

                            // This test reads support and resistance after the upward shift; once
                            // that has run, the open is above the new support and this branch does
                            // not fire.
                            test_level = get_anb_resistance() - rect_thickness;
                            log("time[0]: {0}, CurrentDayOpen: {1}, CurrentDayHigh: {2}, EM_Resitance price: {3}, PrevDate: {4} PrevLow: {5}", Time[0], CurrentDayOpen, CurrentDayHigh, test_level, PrevOHLC_List[PrevOHLC_List.Count - 1].CurrDateTime, PrevOHLC_List[PrevOHLC_List.Count - 1].PrevLow);
                            if (CurrentDayOpen < DollarsBelow(150, test_level) && CurrentDayOpen < PrevOHLC_List[PrevOHLC_List.Count - 1].PrevLow && CurrentDayOpen < support)
                            {
                                // Mirror case: the buy line sits 50 dollars below the first bar's
                                // low, the old support becomes resistance, and the new support is
                                // placed one rect_thickness below the buy line.
                                buyline = DollarsBelow(50, CurrentDayLow);
                                resistance = support;
                                support = buyline - rect_thickness;
                                log("time[0]: {0}, Placing buy line below: {1}", Time[0], support);
                                add_ressup_to_dict(calculatedSessionEnd.AddDays(GetPrevSessionDay()));
                            }
                        }
                        catch (Exception e)
                        {
                            Print(e);
                        }
                    }
                    // Draws with the open test applied, over the new session's span, using the
                    // levels just read back or shifted.
                    draw_stuff(calculatedSessionBegin, calculatedSessionEnd);

                    log("Bars.GetTime(Bars.Count - 1): {0}, sessionIterator.ActualSessionBegin.AddMinutes(1): {1}", Bars.GetTime(Bars.Count - 1), sessionIterator.ActualSessionBegin.AddMinutes(1));
                    // The first upload form runs only when the second-to-last loaded bar is the
                    // bar stamped one minute after the session begin; otherwise the second form
                    // runs when UploadEachSession is on or the session is the last loaded one.
                    if (BarsArray[1].GetTime(Bars.Count - 2).CompareTo(sessionIterator.ActualSessionBegin.AddMinutes(1)) == 0)
                    {
                        log("Upload with pubnub");
                        Upload(false, true);
                    }
                    else if (UploadEachSession == true || IsInLastSession() == true)
                    {
                        log("Upload without pubnub");
                        Upload(false, false);
                    }
                }
            }

            // The collection window runs from one minute after the session begin, which is the
            // first one-minute bar since bars are stamped at their close, through the session end.
            DateTime current_datetime = Bars.GetTime(CurrentBar);
            start_of_today = calculatedSessionBegin;
            DateTime sesEnd = calculatedSessionEnd;
            // The session end is rebuilt to the minute on its own calendar date, so a session that
            // starts in the evening and ends the next afternoon gathers its bars through the end.
            sesEnd = new DateTime(sesEnd.Year, sesEnd.Month, sesEnd.Day, sesEnd.Hour, sesEnd.Minute, 0);

            DateTime rangeBegin = start_of_today.AddMinutes(1);
            DateTime rangeEnd = sesEnd;

            if (BarsInProgress == 1)
            {
                try
                {
                    // Bars outside the window add nothing, so volume between sessions does not
                    // reach the dictionaries.
                    if ((DateTime.Compare(current_datetime, rangeBegin) >= 0) && (DateTime.Compare(current_datetime, rangeEnd) <= 0) && (BarsInProgress == 1))
                    {
                        // When the added series is not volumetric, the whole update ends here.
                        VolumetricBarsType volBarsType = BarsArray[1].BarsType as VolumetricBarsType;
                        if (volBarsType == null)
                        {
                            return;
                        }
                        get_all_price_volume_pairs_for_current_bar();
                    }
                }
                catch (Exception ex)
                {
                    // Collection errors are logged, not rethrown, so a failed bar is skipped and
                    // later bars still run.
                    log_exception(ex);
                }

                // Only the last two loaded bars can reach the end-of-session projection below.
                if (CurrentBar >= Bars.Count - 2)
                {
                    // Unlike a session change, which finishes a session only once the next one
                    // begins, this finishes the live session at its last minute, so its levels are
                    // ready before the next session opens.
                    if (Time[0].CompareTo(calculatedSessionEnd.AddMinutes(-1)) == 0)
                    {
                        calculate_levels();
                        // This reads the entry calculate_levels just stored; that entry exists
                        // only when the band had a non-zero level.
                        support = levels[calculatedSessionEnd.ToString("yyyy/MM/dd")]["support"];
                        resistance = levels[calculatedSessionEnd.ToString("yyyy/MM/dd")]["resistance"];
                        ignore_start_open = false;
                        Upload(true, true);
                        // The levels are drawn over the next session's span, three days ahead
                        // after a Friday, with the open test ignored so both levels are drawn.
                        draw_stuff(calculatedSessionBegin.AddDays(GetNextSessionDay()), calculatedSessionEnd.AddDays(GetNextSessionDay()), true);
                    }
                }
            }
        }
    }
}
