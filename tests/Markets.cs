using System;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;

/// <summary>A chart of "ES 03-26" (tick 0.25, point value 50) trading 09:30 to 16:15, or the given hours, on the given trades.</summary>
static class Markets
{
	public static readonly Instrument Es = new Instrument("ES 03-26", new MasterInstrument("ES", InstrumentType.Future, 0.25, 50));

	public static Chart Chart(params string[] trades)
	{
		return Chart(new TradingHours(new TimeSpan(9, 30, 0), new TimeSpan(16, 15, 0)), trades);
	}

	public static Chart Chart(TradingHours hours, params string[] trades)
	{
		var data = new MarketData();
		data.Add(Es, trades);
		return new Chart(Es, hours, data);
	}
}
