using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.Indicators.ZennoLor;
using Xunit;

/// <summary>EdgeMinder behind its licence check, on the chart stand-in's internal entry.</summary>
public class EdgeMinderTests
{
	// Monday's profile: 5001.00 is the point of control, and the value area the code grows from it
	// stops at resistance 5001.00 and support 5000.50. Its last bar is 16:14, one minute before the end.
	private static readonly string[] Monday =
	{
		"2026-03-02 09:30:30,5000.00,10", "2026-03-02 09:31:30,5000.25,10", "2026-03-02 09:32:30,5000.50,20",
		"2026-03-02 09:33:30,5000.75,30", "2026-03-02 09:34:30,5001.00,60", "2026-03-02 09:35:30,5001.25,30",
		"2026-03-02 09:36:30,5001.50,20", "2026-03-02 09:37:30,5001.75,10", "2026-03-02 16:13:30,5002.00,10",
	};

	private static readonly DateTime TuesdayBegin = new DateTime(2026, 3, 3, 9, 30, 0), TuesdayEnd = new DateTime(2026, 3, 3, 16, 15, 0);

	/// <summary>EdgeMinder over Monday and the first two minutes of Tuesday, which opens at open.</summary>
	private static EdgeMinder RunWithTuesdayOpeningAt(string open)
	{
		var chart = Markets.Chart(Monday.Concat(new[] { "2026-03-03 09:30:30," + open + ",5", "2026-03-03 09:31:30," + open + ",5" }).ToArray());
		EdgeMinder edge = chart.AddWithoutLicence(new EdgeMinder());
		chart.Run();
		return edge;
	}

	private static object[] Anchors(DrawingObject drawn)
	{
		return new object[] { drawn.Kind, drawn.StartTime, drawn.StartY, drawn.EndTime, drawn.EndY };
	}

	/// <summary>The zone is drawn from the session's begin to its end, three ticks either side of level.</summary>
	private static void AssertZone(EdgeMinder edge, string tag, DateTime begin, DateTime end, double level)
	{
		Assert.Equal(new object[] { "Rectangle", begin, level - 0.75, end, level + 0.75 }, Anchors(edge.DrawObjects[tag + end]));
	}

	[Fact]
	public void ZonesOfTheNextSessionStandAtThePriorSessionsProfile()
	{
		EdgeMinder edge = RunWithTuesdayOpeningAt("5000.75");

		AssertZone(edge, "Resist2Rect_", TuesdayBegin, TuesdayEnd, 5001.00);
		AssertZone(edge, "Support2Rect_", TuesdayBegin, TuesdayEnd, 5000.50);
		Assert.DoesNotContain("Resist2", edge.DrawObjects.Keys);
	}

	[Fact]
	public void GapsMoveTheZonesToTheSellAndBuyLines()
	{
		// Above the prior high 5002 and more than 150 dollars above the zone: support takes the old
		// resistance, and resistance goes 50 dollars above the first bar's high, plus three ticks.
		EdgeMinder up = RunWithTuesdayOpeningAt("5010.00");
		AssertZone(up, "Resist2Rect_", TuesdayBegin, TuesdayEnd, 5011.75);
		AssertZone(up, "Support2Rect_", TuesdayBegin, TuesdayEnd, 5001.00);

		EdgeMinder down = RunWithTuesdayOpeningAt("4990.00");
		AssertZone(down, "Resist2Rect_", TuesdayBegin, TuesdayEnd, 5000.50);
		AssertZone(down, "Support2Rect_", TuesdayBegin, TuesdayEnd, 4988.25);
	}

	[Fact]
	public void DataEndingOneMinuteBeforeTheSessionEndProjectsTheNextSession()
	{
		var chart = Markets.Chart(Monday);
		EdgeMinder edge = chart.AddWithoutLicence(new EdgeMinder());
		chart.Run();

		AssertZone(edge, "Resist2Rect_", TuesdayBegin, TuesdayEnd, 5001.00);
		AssertZone(edge, "Support2Rect_", TuesdayBegin, TuesdayEnd, 5000.50);
		Assert.Equal(new object[] { "Line", TuesdayBegin, 5001.00, TuesdayEnd, 5001.00 }, Anchors(edge.DrawObjects["Resist2"]));
		Assert.Equal(new object[] { "Line", TuesdayBegin, 5000.50, TuesdayEnd, 5000.50 }, Anchors(edge.DrawObjects["Support2"]));
		// The plots behind BuyLine and SellLine carry the levels on the session's bars.
		int last = edge.Bars.Count - 1;
		Assert.Equal(new[] { 5001.00, 5000.50 }, new[] { edge.BuyLine.GetValueAt(last), edge.SellLine.GetValueAt(last) });
	}

	/// <summary>Monday's profile traded from 18:00 of day on, its last trade at last.</summary>
	private static IEnumerable<string> Overnight(string day, string last)
	{
		return Monday.Take(8).Select(trade => day + " 18:0" + trade.Substring(15)).Concat(new[] { last + Monday[8].Substring(19) });
	}

	[Fact]
	public void SessionsThatEndTheNextDayGatherTheirProfileAndProjectOverTheWeekend()
	{
		// Sessions of 18:00 to 17:00 the next day: Wednesday's runs past midnight, Thursday's ends on
		// Friday's 16:59 bar, so the projection goes to the session that ends on Monday.
		var chart = Markets.Chart(new TradingHours(new TimeSpan(18, 0, 0), new TimeSpan(17, 0, 0)),
			Overnight("2026-03-04", "2026-03-05 01:13:30").Concat(Overnight("2026-03-05", "2026-03-06 16:58:30")).ToArray());
		EdgeMinder edge = chart.AddWithoutLicence(new EdgeMinder());
		chart.Run();

		// Thursday's session opens at 5000.00, below support, so only its support is drawn.
		AssertZone(edge, "Resist2Rect_", new DateTime(2026, 3, 5, 18, 0, 0), new DateTime(2026, 3, 6, 17, 0, 0), 5000.50);
		AssertZone(edge, "Resist2Rect_", new DateTime(2026, 3, 8, 18, 0, 0), new DateTime(2026, 3, 9, 17, 0, 0), 5001.00);
	}

	[Fact]
	public void PriorDayRangeOHLCGivesTheRangeOfThePriorSessions()
	{
		var chart = Markets.Chart(Monday.Concat(new[] { "2026-03-03 09:30:30,5003,1", "2026-03-03 09:31:30,5001.5,1", "2026-03-04 09:30:30,5004,1" }).ToArray());
		PriorDayRangeOHLC one = chart.Add(new PriorDayRangeOHLC());
		PriorDayRangeOHLC two = chart.Add(new PriorDayRangeOHLC());
		two.Sessions = 2;
		chart.Run();

		int wednesdaysFirstBar = one.Bars.Count - 1;
		Assert.Equal(new[] { 5003, 5001.5 }, new[] { one.PriorHigh.GetValueAt(wednesdaysFirstBar), one.PriorLow.GetValueAt(wednesdaysFirstBar) });
		Assert.Equal(new[] { 5003, 5000.0 }, new[] { two.PriorHigh.GetValueAt(wednesdaysFirstBar), two.PriorLow.GetValueAt(wednesdaysFirstBar) });
	}
}
