using System.ComponentModel;
using System.Linq;
using NinjaTrader.Custom;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.ZennoLor;
using Xunit;

public class ChartTests
{
	[Fact]
	public void MinIsTheLowestCloseOverPeriodAndRescansWhenTheMinimumLeaves()
	{
		// Each trade falls in its own minute, so the six lines make six bars with closes 5005,
		// 5003, 5004, 5006, 5007 and 5002.
		var chart = Markets.Chart("2026-03-02 09:30:30,5005,1", "2026-03-02 09:31:30,5003,1", "2026-03-02 09:32:30,5004,1",
			"2026-03-02 09:33:30,5006,1", "2026-03-02 09:34:30,5007,1", "2026-03-02 09:35:30,5002,1");
		MIN min = chart.Add(new MIN());
		// Add has already run SetDefaults, so setting Period after it keeps 3.
		min.Period = 3;
		chart.Run();

		// At the fifth bar the 5003 of the second bar leaves the window and the rescan finds 5004.
		Assert.Equal(new double[] { 5005, 5003, 5003, 5003, 5004, 5002 }, Enumerable.Range(0, 6).Select(min.Value.GetValueAt));
	}

	[Fact]
	public void TextPositionsConverterNamedByAStringResolves()
	{
		TypeConverter converter = TypeDescriptor.GetConverter(typeof(TextPosition));

		Assert.IsType<ResourceEnumConverter>(converter);
		Assert.Equal("TopLeft", converter.ConvertToString(TextPosition.TopLeft));
		Assert.Equal(TextPosition.Center, converter.ConvertFromString("Center"));
	}

	[Fact]
	public void EdgeMinderIsRefusedOnItsLicenceAndRunsNoBar()
	{
		var chart = Markets.Chart("2026-03-02 09:30:30,5005,1", "2026-03-03 09:30:30,5003,1");
		EdgeMinder edge = chart.Add(new EdgeMinder());
		chart.Run();

		// Add returns before queuing a refused script, so Run never calls Start: no Configure
		// state, no bars and no drawings.
		Assert.Equal(State.SetDefaults, edge.State);
		Assert.Empty(edge.BarsArray);
		Assert.Empty(edge.DrawObjects);
	}
}
