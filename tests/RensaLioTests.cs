/*
 * Tests for the Ralritor helpers: percentiles, session naming by UTC window, dated file names and
 * the upload folder, UTC conversion, bars counted from today's session, and exception line
 * numbers. The session test depends on call order, because get_session_timezone stores its window
 * in the static current_start and current_end. The file test changes the shared
 * Globals.UserDataDir. The today-start test runs a small indicator on a test chart and records one
 * value per bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;
using RensaLio;
using Xunit;

public class RensaLioTests
{
	[Fact]
	public void PercentileInterpolatesBetweenRanksAndLeavesTheCallersOrder()
	{
		double[] seq = { 4, 1, 3, 2 };

		// The median of 1, 2, 3, 4 falls between the 2nd and 3rd ranks, so 2 and 3 interpolate to
		// 2.5.
		Assert.Equal(2.5, RalritorMath.Percentile(seq, 0.5));
		Assert.Equal(4, RalritorMath.Percentile(seq, 1));
		// The array must stay unsorted, so Percentile may not sort the caller's array in place.
		Assert.Equal(new double[] { 4, 1, 3, 2 }, seq);
	}

	[Fact]
	public void SessionTimezoneMatchesTheWindowsOfTheSessionsBegin()
	{
		var data = new MarketData();
		data.Add(Markets.Es, new[] { "2025-01-15 09:30:30,5000,1" });
		Bars bars = data.GetBars(Markets.Es.FullName, new TradingHours(new TimeSpan(9, 30, 0), new TimeSpan(16, 15, 0)), false);
		Func<int, int, DateTime> utc = (hour, minute) => new DateTime(2025, 1, 15, 0, 0, 0, DateTimeKind.Utc).AddHours(hour).AddMinutes(minute);

		// Outside daylight saving every window is an hour later: EU 07:00-14:30, US 14:00-21:15, ASIA 23:00-07:00.
		Assert.Equal("EU", Ralritor.get_session_timezone(bars, 0, utc(7, 0), utc(14, 30)));
		Assert.Equal(new[] { utc(7, 0), utc(14, 30) }, new[] { Ralritor.current_start, Ralritor.current_end });
		Assert.Equal("US", Ralritor.get_session_timezone(bars, 0, utc(14, 30), utc(21, 15)));
		// The 14:30 start that is passed in comes back as 14:00, so current_start holds the
		// matched window's start, not the argument.
		Assert.Equal(new[] { utc(14, 0), utc(21, 15) }, new[] { Ralritor.current_start, Ralritor.current_end });
		// utc(31, 0) rolls past midnight to 07:00 the next day.
		Assert.Equal("ASIA", Ralritor.get_session_timezone(bars, 0, utc(23, 0), utc(31, 0)));
		Assert.Equal(new[] { utc(23, 0), utc(31, 0) }, new[] { Ralritor.current_start, Ralritor.current_end });
		Assert.Equal("NA", Ralritor.get_session_timezone(bars, 0, utc(3, 0), utc(5, 0)));
		// A time in no window keeps the ASIA values stored by the call before.
		Assert.Equal(new[] { utc(23, 0), utc(31, 0) }, new[] { Ralritor.current_start, Ralritor.current_end });
	}

	[Fact]
	public void FileNamesCarryTheDateAndMarketAndLiveUnderTheUserDataFolder()
	{
		DateTime now = DateTime.Now;
		// Each space becomes an underscore, and month and day are not zero-padded.
		Assert.Equal(now.Year + "-" + now.Month + "-" + now.Day + "_ES__03-26_levels.txt", Ralritor.getFilename("levels.txt", "ES  03-26"));

		// A fresh temporary folder lets the test see the Upload folder being created and then
		// delete it.
		Globals.UserDataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		string folder = Path.Combine(Globals.UserDataDir, "RALRITOR\\Upload");
		Assert.Equal(Path.Combine(folder, "levels.txt"), Ralritor.getFilepathToLoadSave(""));
		Assert.True(Directory.Exists(folder));
		Directory.Delete(Globals.UserDataDir, true);
	}

	[Fact]
	public void TimesConvertFromUtc()
	{
		DateTime noon = new DateTime(2025, 1, 15, 12, 0, 0, DateTimeKind.Utc);

		// The expected value is fixed, so this conversion must not depend on the machine's time
		// zone.
		Assert.Equal(new DateTime(2025, 1, 15, 6, 0, 0), new Ralritor().ConvertFromUtcToLocal(noon));
		// A time marked Local is still taken as UTC.
		Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(noon, TimeZoneInfo.Local), Ralritor.toLocalTime(new DateTime(2025, 1, 15, 12, 0, 0, DateTimeKind.Local)));
	}

	private class TodayStart : Indicator
	{
		public readonly List<int> BarsAgo = new List<int>();

		protected override void OnBarUpdate()
		{
			BarsAgo.Add(Ralritor.get_today_start_barsago(CurrentBar, Bars));
		}
	}

	[Fact]
	public void TodayStartIsCountedFromTodaysSessionOnEveryBar()
	{
		string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd "), today = DateTime.Today.ToString("yyyy-MM-dd ");
		var chart = Markets.Chart(yesterday + "09:30:30,5000,1", yesterday + "09:31:30,5000,1",
			today + "09:30:30,5000,1", today + "09:31:30,5000,1", today + "09:32:30,5000,1");
		TodayStart script = chart.Add(new TodayStart());
		chart.Run();

		// Yesterday's two bars count back from today's first bar, which is 0.
		Assert.Equal(new[] { -2, -1, 0, 1, 2 }, script.BarsAgo);
	}

	private static int Line([CallerLineNumber] int line = 0)
	{
		return line;
	}

	private static void Throw(ref int line)
	{
		// The line is recorded on the same source line as the throw, so both report one number.
		line = Line(); throw new InvalidOperationException();
	}

	[Fact]
	public void LineNumberIsTheLineWhereTheExceptionWasThrown()
	{
		int expected = 0;
		try
		{
			Throw(ref expected);
		}
		catch (Exception ex)
		{
			Assert.Equal(expected, ex.LineNumber());
		}
		// A zero here would mean Throw never set the line, and the catch would have compared
		// nothing real.
		Assert.NotEqual(0, expected);
	}
}
