/*
 * Static helpers for trading scripts: an interpolated percentile, time zone conversions, a
 * bars-ago lookup for today's session start, file naming under the user data folder, and
 * classification of a session into EU, US or Asia windows. The classifier stores its window bounds
 * in static fields that callers read afterwards.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
#endregion

using System.IO;

using SharpDX.Direct2D1;
using NinjaTrader.Custom;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Gui.Tools;
using System.Timers;

namespace RensaLio

{
    public class RalritorMath
	{
        public RalritorMath()	{

        }
        /// <summary>
        /// Sorts a copy of the input and interpolates linearly between neighbours; percentile is a
        /// fraction from 0 to 1. Example: for 4, 1, 3, 2 and 0.5, realIndex is 1.5, so the result
        /// is 2*0.5 + 3*0.5 = 2.5. An empty sequence throws IndexOutOfRangeException at the final
        /// read.
        /// </summary>
        public static double Percentile(IEnumerable<double> seq, double percentile)
	    {
	        var elements = seq.ToArray();
	        Array.Sort(elements);
	        var realIndex = percentile * (elements.Length - 1);
	        var index = (int) realIndex;
	        var frac = realIndex - index;
	        if (index + 1 < elements.Length)
	            return elements[index]*(1-frac) + elements[index+1]*frac;
	        return elements[index];
	    }
    }

	public class Ralritor
	{
		/// <summary>
		/// These are shared by every caller, and get_session_timezone overwrites all six on each
		/// call.
		/// </summary>
		public static DateTime eu_start;
		public static DateTime eu_end;
		public static DateTime us_start;
		public static DateTime us_end;
		public static DateTime asia_start;
		public static DateTime asia_end;

		/// <summary>
		/// These are set only when a session matches, so an NA result leaves the previous values in
		/// place.
		/// </summary>
		public static DateTime current_start;
		public static DateTime current_end;

		public Ralritor() {

		}
        /// <summary>
        /// Converts to the Windows Central Standard Time zone and logs the result. If the zone is
        /// missing or invalid, it logs that and returns the input unchanged.
        /// </summary>
        public DateTime ConvertFromUtcToLocal(DateTime utc) {
            try
            {
                TimeZoneInfo cstZone =
                              TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
                DateTime cstTime = TimeZoneInfo.ConvertTimeFromUtc(utc, cstZone);

                Console.WriteLine("The date and time are {0} {1}.",
                                  cstTime,
                                  cstZone.IsDaylightSavingTime(cstTime) ?
                                        cstZone.DaylightName : cstZone.StandardName);
				return cstTime;
            }
            catch (TimeZoneNotFoundException)
            {
                Console.WriteLine("The registry does not define the Central Standard Time zone.");
            }
            catch (InvalidTimeZoneException)
            {
                Console.WriteLine("Registry data on the Central Standard Time zone has been corrupted.");
            }
            return utc;
		}

		/// <summary>
		/// Puts the time of day of the current trading day's first bar onto today's date, then
		/// returns how many bars ago Bars places that time. It uses the machine's current date even
		/// on historical bars.
		/// </summary>
		public static int get_today_start_barsago(int CurrentBar, NinjaTrader.Data.Bars Bars) {
			
      		DateTime session_date_time = Bars.GetTime(CurrentBar - Bars.BarsSinceNewTradingDay);

			DateTime now = DateTime.Now;
			// replace date of last session bar  with today
			session_date_time = new DateTime(now.Year, now.Month, now.Day, session_date_time.Hour, session_date_time.Minute, 0);
			int today_session_startbar     = CurrentBar - Bars.GetBar(session_date_time);
			return today_session_startbar;
		}

        /// <summary>
        /// Relabels the value as UTC whatever its Kind, then converts it to the machine's local
        /// zone.
        /// </summary>
        public static DateTime toLocalTime(DateTime time) {
            time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
            time = time.ToLocalTime();
            return time;
        }

		/// <summary>
		/// An empty name falls back to levels.txt, and the folder under the user data directory is
		/// created when it is absent.
		/// </summary>
		public static string getFilepathToLoadSave(string fileName) {
	  		if(fileName == "") {
	  			fileName = "levels.txt";
	  		}
			string dataDirPath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "RALRITOR\\Upload");

			DirectoryInfo dataDir = new DirectoryInfo(dataDirPath);
			if (!dataDir.Exists)
			{
				dataDir.Create();
			}

			fileName     = Path.Combine(dataDir.FullName, fileName);
			return fileName;
		}
		/// <summary>
		/// Builds EU, US and Asia windows on session_begin's UTC date, each one hour later when
		/// session_begin is not in daylight saving time, and returns the first window containing
		/// the session. Example with dst 0: begin 14:30 and end 20:00 UTC fail EU but match US,
		/// since 14:31 &gt;= 13:00 and 20:00 &lt;= 20:15.
		/// </summary>
		public static string get_session_timezone(NinjaTrader.Data.Bars Bars, int CurrentBar, DateTime session_begin, DateTime session_end, Action<string> Print = null) {
            DateTime currentbar_time    = Bars.GetTime(CurrentBar);  

	  		currentbar_time = currentbar_time.ToUniversalTime();

			int dst = 0;
			if(session_begin.IsDaylightSavingTime()) {//IsDaylightSavingTime ist not suitable: it depends on current timezone. Better use Bars.BarsTradingHours.TimeZoneInfo.BaseUtcOffset
				dst = 0;
			}
			else
			{
				dst = 1;
			}

			session_begin = session_begin.ToUniversalTime();
			session_end   = session_end.ToUniversalTime();//CurrentBar is also in UTC time

			eu_start      = new DateTime(session_begin.Year, session_begin.Month, session_begin.Day,  6+dst,  0,  0);
			eu_end        = new DateTime(session_begin.Year, session_begin.Month, session_begin.Day, 13+dst, 30,  0) ;
			us_start      = new DateTime(session_begin.Year, session_begin.Month, session_begin.Day, 13+dst,  0,  0) ;
			us_end        = new DateTime(session_begin.Year, session_begin.Month, session_begin.Day, 20+dst, 15,  0) ;
			asia_start    = new DateTime(session_begin.Year, session_begin.Month, session_begin.Day, 22+dst,  0,  0) ;
			asia_end	  = new DateTime(session_begin.Year, session_begin.Month, session_begin.Day,  6+dst,  0,  0).AddDays(1);

			if(Print != null) {
				Print("currentbar_time: "+currentbar_time+" session_begin: "+session_begin+" session_end: "+session_end
					+ "\n\t        eu_start: "+eu_start+" en_end: "+eu_end);
				Print("currentbar_time: "+currentbar_time+" session_begin: "+session_begin+" session_end: "+session_end
					+ "\n\t        us_start: "+us_start+" us_end: "+us_end);
				Print("currentbar_time: "+currentbar_time+" session_begin: "+session_begin+" session_end: "+session_end
					+ "\n\t      asia_start: "+asia_start+" asia_end: "+asia_end);
			}

			// The one-minute offset lets a session that starts a minute before a window still
			// match. EU requires a start before us_start because the EU and US windows overlap for
			// half an hour.
			if(session_begin.AddMinutes(1).CompareTo(eu_start) >= 0 && session_begin.AddMinutes(1).CompareTo(us_start) < 0 && session_end.CompareTo(eu_end) <= 0) {	
				current_start = eu_start;
				current_end   = eu_end;
				if(Print != null)
					Print("EU Session");
				return "EU";
			}
			else if(session_begin.AddMinutes(1).CompareTo(us_start) >= 0 && session_end.CompareTo(us_end) <= 0) {	
				current_start = us_start;
				current_end   = us_end;
				if(Print != null)
					Print("US Session");
				return "US";
			}
			else if(session_begin.AddMinutes(1).CompareTo(asia_start) >= 0 && session_end.CompareTo(asia_end) <= 0) {	
				current_start = asia_start;
				current_end   = asia_end;
				if(Print != null)
					Print("ASIA Session");
				return "ASIA";
			}
			else {
				if(Print != null)
					Print("NA Session");
				return "NA";// timne does not match any period
			}
		}

		/// <summary>
		/// Prefixes the name with today's unpadded year-month-day and with the market, spaces
		/// turned into underscores. For example, market ES MINI and file levels.txt give
		/// Y-M-D_ES_MINI_levels.txt.
		/// </summary>
		public static string getFilename(string fileName, string Market) {
            DateTime currentTime = DateTime.Now;
	            
	  		String[] temp = (Market.Split( new char[]{' '} ));
            string result = String.Join("_", temp);
            fileName = currentTime.Year.ToString() + "-" + currentTime.Month.ToString() + "-" + currentTime.Day.ToString() + "_" + result + "_" + fileName;
            return fileName;
		}

	}
}
