// Stand-in for the platform's script base (NinjaTrader.NinjaScript and the partial Indicator class):
// the states, series, plots, drawing record, vendor licence and child indicators that the scripts
// use. Not the platform's code; the chart stand-in (Chart.cs) drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.BarsTypes;
using NinjaTrader.NinjaScript.DrawingTools;

namespace NinjaTrader.NinjaScript
{
	public enum State
	{
		SetDefaults,
		Configure,
		DataLoaded,
		Terminated
	}

	public enum Calculate
	{
		OnBarClose
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute
	{
	}

	/// <summary>Values got and set by bars ago, counted back from the bar that the series follows.</summary>
	public class Series<T>
	{
		private readonly Func<int> currentBar;
		private readonly Func<int, T> read;
		private readonly List<T> values = new List<T>();

		internal Series(Func<int> currentBar, Func<int, T> read = null)
		{
			this.currentBar	= currentBar;
			this.read		= read;
		}

		public T this[int barsAgo]
		{
			get { return GetValueAt(currentBar() - barsAgo); }
			set
			{
				int index = currentBar() - barsAgo;
				if (index < 0)
					throw new ArgumentOutOfRangeException("barsAgo");
				while (values.Count <= index)
					values.Add(default(T));
				values[index] = value;
			}
		}

		public T GetValueAt(int barIndex)
		{
			if (barIndex < 0)
				throw new ArgumentOutOfRangeException("barIndex");
			if (read != null)
				return read(barIndex);
			return barIndex < values.Count ? values[barIndex] : default(T);
		}
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class Indicator
	{
		private readonly List<int> currentBars = new List<int>();
		private readonly Dictionary<string, Indicator> children = new Dictionary<string, Indicator>();
		private MarketData marketData;
		private TradingHours tradingHours;

		public Indicator()
		{
			BarsArray	= new List<Bars>();
			Plots		= new List<Plot>();
			Values		= new List<Series<double>>();
			DrawObjects	= new Dictionary<string, DrawingObject>();
			Time		= new Series<DateTime>(() => CurrentBar, i => Bars.GetTime(i));
			Open		= new Series<double>(() => CurrentBar, i => Bars.Opens[i]);
			High		= new Series<double>(() => CurrentBar, i => Bars.Highs[i]);
			Low			= new Series<double>(() => CurrentBar, i => Bars.Lows[i]);
			Close		= new Series<double>(() => CurrentBar, i => Bars.Closes[i]);
		}

		public string Description { get; set; }
		public string Name { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool DrawHorizontalGridLines { get; set; }
		public bool DrawVerticalGridLines { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public ScaleJustification ScaleJustification { get; set; }

		public State State { get; private set; }
		public List<Bars> BarsArray { get; private set; }
		public int BarsInProgress { get; private set; }
		public Bars Bars { get { return BarsInProgress < BarsArray.Count ? BarsArray[BarsInProgress] : null; } }
		public int CurrentBar { get { return BarsInProgress < currentBars.Count ? currentBars[BarsInProgress] : -1; } }
		public Instrument Instrument { get; private set; }
		public double TickSize { get { return Instrument.MasterInstrument.TickSize; } }

		public Series<DateTime> Time { get; private set; }
		public Series<double> Open { get; private set; }
		public Series<double> High { get; private set; }
		public Series<double> Low { get; private set; }
		public Series<double> Close { get; private set; }
		public Series<double> Input { get { return Close; } }

		public List<Plot> Plots { get; private set; }
		public List<Series<double>> Values { get; private set; }
		public Series<double> Value { get { return Values[0]; } }

		/// <summary>The renderer's stand-in: the drawing objects by tag.</summary>
		internal Dictionary<string, DrawingObject> DrawObjects { get; private set; }

		/// <summary>Set when the script asked the vendor's licence server; the stand-in refuses every one.</summary>
		internal bool LicenceRefused { get; private set; }

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		protected void AddPlot(Brush brush, string name)
		{
			Plots.Add(new Plot { Brush = brush, Name = name, Width = 1 });
			Values.Add(new Series<double>(() => currentBars.Count > 0 ? currentBars[0] : -1));
		}

		protected void AddVolumetric(string instrumentName, BarsPeriodType barsPeriodType, int barsPeriodTypeValue, VolumetricDeltaType deltaType, int tickDelta)
		{
			AddBars(marketData.GetBars(instrumentName, tradingHours, true));
		}

		/// <summary>The vendor's licence server stand-in: it refuses, whatever it is asked.</summary>
		protected void VendorLicense(string vendor, string product, string url, string email, Func<bool> check)
		{
			LicenceRefused = true;
		}

		public void Print(object value)
		{
			Console.WriteLine(value);
		}

		protected void RemoveDrawObject(string tag)
		{
			DrawObjects.Remove(tag);
		}

		/// <summary>
		/// The child indicator for these parameters, one instance each, run on this script's current
		/// series and brought up to its current bar.
		/// </summary>
		protected T Child<T>(Action<T> setParameters, params object[] parameters) where T : Indicator, new()
		{
			string key = typeof(T).FullName + "(" + string.Join(",", parameters) + ")" + BarsInProgress;
			Indicator child;
			if (!children.TryGetValue(key, out child))
			{
				T created = new T();
				created.SetState(State.SetDefaults);
				setParameters(created);
				created.Start(Bars, marketData);
				children[key] = child = created;
			}
			for (int bar = child.currentBars[0] + 1; bar <= CurrentBar; bar++)
				child.ProcessBar(0, bar);
			return (T)child;
		}

		internal void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		/// <summary>Configure on the primary bars, then DataLoaded.</summary>
		internal void Start(Bars primary, MarketData data)
		{
			marketData		= data;
			tradingHours	= primary.TradingHours;
			Instrument		= primary.Instrument;
			AddBars(primary);
			SetState(State.Configure);
			SetState(State.DataLoaded);
		}

		/// <summary>Every bar of every series in time order, the primary series first at equal times.</summary>
		internal void RunBars()
		{
			var bars = BarsArray.SelectMany((series, index) => Enumerable.Range(0, series.Count).Select(bar => Tuple.Create(series.GetTime(bar), index, bar)));
			foreach (var bar in bars.OrderBy(b => b.Item1).ThenBy(b => b.Item2).ToList())
				ProcessBar(bar.Item2, bar.Item3);
		}

		private void ProcessBar(int series, int bar)
		{
			BarsInProgress			= series;
			currentBars[series]		= bar;
			BarsArray[series].Current = bar;
			OnBarUpdate();
		}

		private void AddBars(Bars bars)
		{
			BarsArray.Add(bars);
			currentBars.Add(-1);
		}
	}
}
