// Stand-in for the platform's chart (NinjaTrader.Gui.Chart): one instrument, its trading hours and
// market data, and the scripts on it, run through their states and over the bars. It draws nothing.
// Not the platform's code.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification
	{
		Right
	}

	public class Chart
	{
		private readonly Instrument instrument;
		private readonly TradingHours tradingHours;
		private readonly MarketData marketData;
		private readonly List<Indicator> scripts = new List<Indicator>();

		public Chart(Instrument instrument, TradingHours tradingHours, MarketData marketData)
		{
			this.instrument		= instrument;
			this.tradingHours	= tradingHours;
			this.marketData		= marketData;
		}

		/// <summary>
		/// Adds a script after its SetDefaults; the caller may then set its properties. A script whose
		/// vendor licence was refused is not started.
		/// </summary>
		public T Add<T>(T script) where T : Indicator
		{
			script.SetState(State.SetDefaults);
			if (script.LicenceRefused)
			{
				Console.WriteLine(script.Name + ": the vendor's licence server refused its licence; the script is not started.");
				return script;
			}
			scripts.Add(script);
			return script;
		}

		/// <summary>For tests alone: adds a script without asking about its licence.</summary>
		internal T AddWithoutLicence<T>(T script) where T : Indicator
		{
			script.SetState(State.SetDefaults);
			scripts.Add(script);
			return script;
		}

		public void Run()
		{
			foreach (Indicator script in scripts)
			{
				script.Start(marketData.GetBars(instrument.FullName, tradingHours, false), marketData);
				script.RunBars();
				script.SetState(State.Terminated);
			}
		}
	}
}
