// Stand-in for the platform's data feed and bars (NinjaTrader.Data, and the volumetric bars type of
// NinjaTrader.NinjaScript.BarsTypes): trades read from text, built into one-minute bars within one
// daily trading session. Not the platform's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.BarsTypes;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType
	{
		Minute
	}

	public class BarsPeriod
	{
		public int Value { get; internal set; }
	}

	public class BarsType
	{
	}

	/// <summary>
	/// Trades per instrument full name, one a line as "yyyy-MM-dd HH:mm:ss,price,volume" in the
	/// chart's clock.
	/// </summary>
	public class MarketData
	{
		private readonly Dictionary<string, Instrument> instruments = new Dictionary<string, Instrument>();
		private readonly Dictionary<string, List<Tuple<DateTime, double, long>>> trades = new Dictionary<string, List<Tuple<DateTime, double, long>>>();

		public void Add(Instrument instrument, IEnumerable<string> lines)
		{
			instruments[instrument.FullName] = instrument;
			trades[instrument.FullName] = lines.Where(line => line.Trim() != "").Select(line =>
			{
				string[] fields = line.Split(',');
				return Tuple.Create(DateTime.ParseExact(fields[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
					double.Parse(fields[1], CultureInfo.InvariantCulture), long.Parse(fields[2], CultureInfo.InvariantCulture));
			}).ToList();
		}

		internal Bars GetBars(string fullName, TradingHours tradingHours, bool volumetric)
		{
			if (!trades.ContainsKey(fullName))
				throw new InvalidOperationException("No market data for the instrument '" + fullName + "'.");
			return new Bars(instruments[fullName], trades[fullName], tradingHours, volumetric);
		}
	}

	/// <summary>
	/// One daily session from Begin to End, time of day; an end at or before the begin ends the next
	/// day. A session holds the times t with begin &lt; t &lt;= end.
	/// </summary>
	public class TradingHours
	{
		public TradingHours(TimeSpan begin, TimeSpan end)
		{
			Begin	= begin;
			End		= end;
		}

		public TimeSpan Begin { get; private set; }
		public TimeSpan End { get; private set; }

		/// <summary>The session that holds time, else the next one.</summary>
		internal void GetSession(DateTime time, out DateTime begin, out DateTime end)
		{
			for (DateTime day = time.Date.AddDays(-1); ; day = day.AddDays(1))
			{
				begin	= day + Begin;
				end		= day + End;
				if (End <= Begin)
					end = end.AddDays(1);
				if (time <= end)
					return;
			}
		}
	}

	public class Bars
	{
		private readonly List<DateTime> times = new List<DateTime>();
		private readonly List<DateTime> sessionBegins = new List<DateTime>();
		internal readonly List<double> Opens = new List<double>(), Highs = new List<double>(), Lows = new List<double>(), Closes = new List<double>();
		private readonly List<long> volumes = new List<long>();
		internal readonly List<VolumetricData> VolumesAtPrice = new List<VolumetricData>();

		/// <summary>
		/// One-minute bars, each stamped with its close: a trade at 09:30:05 falls in the bar of 09:31.
		/// Trades outside the session make no bar, and a minute with no trade makes none.
		/// </summary>
		internal Bars(Instrument instrument, IEnumerable<Tuple<DateTime, double, long>> trades, TradingHours tradingHours, bool volumetric)
		{
			Instrument		= instrument;
			TradingHours	= tradingHours;
			BarsPeriod		= new BarsPeriod { Value = 1 };
			foreach (var trade in trades.OrderBy(t => t.Item1))
			{
				DateTime begin, end;
				tradingHours.GetSession(trade.Item1, out begin, out end);
				if (trade.Item1 <= begin)
					continue;
				DateTime stamp = new DateTime(trade.Item1.Ticks - trade.Item1.Ticks % TimeSpan.TicksPerMinute);
				if (stamp < trade.Item1)
					stamp = stamp.AddMinutes(1);
				int last = times.Count - 1;
				if (last < 0 || times[last] != stamp)
				{
					times.Add(stamp);
					sessionBegins.Add(begin);
					Opens.Add(trade.Item2);
					Highs.Add(trade.Item2);
					Lows.Add(trade.Item2);
					Closes.Add(trade.Item2);
					volumes.Add(0);
					VolumesAtPrice.Add(new VolumetricData());
					last++;
				}
				Highs[last]		= Math.Max(Highs[last], trade.Item2);
				Lows[last]		= Math.Min(Lows[last], trade.Item2);
				Closes[last]	= trade.Item2;
				volumes[last]	+= trade.Item3;
				VolumesAtPrice[last].Add(trade.Item2, trade.Item3);
			}
			BarsType = volumetric ? new VolumetricBarsType(this) : new BarsType();
		}

		/// <summary>The bar being processed; set by the script that runs on these bars.</summary>
		internal int Current { get; set; }
		internal TradingHours TradingHours { get; private set; }

		public Instrument Instrument { get; private set; }
		public BarsPeriod BarsPeriod { get; private set; }
		public BarsType BarsType { get; private set; }
		public int Count { get { return times.Count; } }

		public bool IsFirstBarOfSession
		{
			get { return Current == 0 || sessionBegins[Current] != sessionBegins[Current - 1]; }
		}

		public int BarsSinceNewTradingDay
		{
			get { return Current - sessionBegins.IndexOf(sessionBegins[Current]); }
		}

		public DateTime GetTime(int index) { return times[index]; }
		public double GetHigh(int index) { return Highs[index]; }
		public double GetLow(int index) { return Lows[index]; }
		public long GetVolume(int index) { return volumes[index]; }

		/// <summary>The first bar at or after time; the last bar when all are earlier.</summary>
		public int GetBar(DateTime time)
		{
			int index = times.FindIndex(t => t >= time);
			return index < 0 ? Count - 1 : index;
		}
	}

	public class SessionIterator
	{
		private readonly Bars bars;

		public SessionIterator(Bars bars)
		{
			this.bars = bars;
		}

		public DateTime ActualSessionBegin { get; private set; }
		public DateTime ActualSessionEnd { get; private set; }

		/// <summary>Moves to the session that holds time, else to the next one.</summary>
		public bool GetNextSession(DateTime time, bool includesEndTimeStamp)
		{
			DateTime begin, end;
			bars.TradingHours.GetSession(time, out begin, out end);
			ActualSessionBegin	= begin;
			ActualSessionEnd	= end;
			return true;
		}
	}
}

namespace NinjaTrader.NinjaScript.BarsTypes
{
	public enum VolumetricDeltaType
	{
		BidAsk
	}

	public class VolumetricBarsType : NinjaTrader.Data.BarsType
	{
		internal VolumetricBarsType(NinjaTrader.Data.Bars bars)
		{
			Volumes = bars.VolumesAtPrice;
		}

		public IReadOnlyList<VolumetricData> Volumes { get; private set; }
	}

	/// <summary>The volume traded at each price in one bar.</summary>
	public class VolumetricData
	{
		private readonly Dictionary<double, long> volumes = new Dictionary<double, long>();

		internal void Add(double price, long volume)
		{
			long before;
			volumes.TryGetValue(price, out before);
			volumes[price] = before + volume;
		}

		public long GetTotalVolumeForPrice(double price)
		{
			long volume;
			volumes.TryGetValue(price, out volume);
			return volume;
		}

		/// <summary>The largest volume at one price in the bar, and that price.</summary>
		public long GetMaximumVolume(bool? askVolume, out double price)
		{
			var max = volumes.OrderByDescending(pair => pair.Value).First();
			price = max.Key;
			return max.Value;
		}
	}
}
