// The start: does the platform's part on one chart, with the trades of FILE as its market data.
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.ZennoLor;

if (args.Length != 1 || !File.Exists(args[0]))
{
	Console.WriteLine(args.Length == 1 ? "No such trade file: " + args[0] : "Usage: dotnet run --project example -- FILE");
	return 1;
}

var es = new Instrument("ES 03-26", new MasterInstrument("ES", InstrumentType.Future, 0.25, 50));
var marketData = new MarketData();
marketData.Add(es, File.ReadLines(args[0]));
var chart = new Chart(es, new TradingHours(new TimeSpan(9, 30, 0), new TimeSpan(16, 15, 0)), marketData);
MIN min = chart.Add(new MIN());
chart.Add(new EdgeMinder());
chart.Run();

for (int bar = 0; bar < min.Bars.Count; bar++)
	Console.WriteLine(min.Bars.GetTime(bar).ToString("yyyy-MM-dd HH:mm") + "  close " + min.Close.GetValueAt(bar) + "  MIN " + min.Value.GetValueAt(bar));

// The drawing tool menu lists the drawing tools of the scripts' assembly and makes each one.
foreach (Type tool in typeof(MIN).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(PriceLevel))))
{
	object made = Activator.CreateInstance(tool);
	Console.WriteLine("Drawing tool " + made.GetType().Name + ", a " + made.GetType().BaseType.Name);
}
return 0;
