#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// Highest high and lowest low of the Sessions trading sessions before the session of the current
	/// bar, or of fewer when fewer are loaded; 1 gives the prior day's high and low.
	/// </summary>
	public class PriorDayRangeOHLC : Indicator
	{
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description							= @"Highest high and lowest low of the prior trading sessions.";
				Name								= "PriorDayRangeOHLC";
				IsOverlay							= true;
				IsSuspendedWhileInactive			= true;
				Sessions = 1;
				AddPlot(System.Windows.Media.Brushes.Purple, "PriorHigh");
				AddPlot(System.Windows.Media.Brushes.LawnGreen, "PriorLow");
			}
			else if (State == State.Configure)
			{
				sessionHighs = new List<double>();
				sessionLows = new List<double>();
			}
		}

		private List<double> sessionHighs;
		private List<double> sessionLows;
		private double sessionHigh;
		private double sessionLow;

		protected override void OnBarUpdate()
		{
			if(Bars.IsFirstBarOfSession)
			{
				if(CurrentBar > 0)
				{
					sessionHighs.Add(sessionHigh);
					sessionLows.Add(sessionLow);
				}
				sessionHigh = High[0];
				sessionLow = Low[0];
			}
			sessionHigh = Math.Max(sessionHigh, High[0]);
			sessionLow = Math.Min(sessionLow, Low[0]);

			// Nothing is known before the first session has ended.
			if(sessionHighs.Count == 0)
				return;
			int first = Math.Max(0, sessionHighs.Count - Sessions);
			PriorHigh[0] = sessionHighs.Skip(first).Max();
			PriorLow[0] = sessionLows.Skip(first).Min();
		}

		#region Properties
		[NinjaScriptProperty]
		[Range(1, int.MaxValue)]
		[Display(Name = "Sessions", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Sessions
		{ get; set; }

		[Browsable(false)]
		[XmlIgnore]
		public Series<double> PriorHigh
		{
			get { return Values[0]; }
		}

		[Browsable(false)]
		[XmlIgnore]
		public Series<double> PriorLow
		{
			get { return Values[1]; }
		}
		#endregion
	}

	public partial class Indicator
	{
		public PriorDayRangeOHLC PriorDayRangeOHLC(int sessions)
		{
			return Child<PriorDayRangeOHLC>(indicator => indicator.Sessions = sessions, sessions);
		}
	}
}
