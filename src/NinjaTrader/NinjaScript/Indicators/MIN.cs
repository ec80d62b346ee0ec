/*
 * Plots a rolling minimum of the input over the last Period bars on the price panel. It caches the
 * current minimum and the bar it came from, and rescans the window only when that bar leaves it.
 * On each bar's first update it snapshots the earlier bars' minimum, so repeated updates within
 * the same bar compare against that snapshot.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.DrawingTools;
using System.Windows;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Indicators
{
	public class MIN : Indicator
	{
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description							= NinjaTrader.Custom.Resource.NinjaScriptIndicatorDescriptionMIN;
				Name								= NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameMIN;
				IsOverlay							= true;
				IsSuspendedWhileInactive			= true;
				Period = 14;
				AddPlot(System.Windows.Media.Brushes.DarkCyan, NinjaTrader.Custom.Resource.NinjaScriptIndicatorNameMIN);
			}
			else if (State == State.Configure)
			{
				lastBar = 0;
				lastMin = 0;
				runningMin = 0;
				runningBar = 0;
				thisBar = 0;
			}
		}

		private int lastBar;
		private double lastMin;
		private double runningMin;
		private int runningBar;
		private int thisBar;

		protected override void OnBarUpdate()
		{
			if(CurrentBar == 0)
			{
				runningMin = Input[0];
				lastMin = Input[0];
				runningBar = 0;
				lastBar = 0;
				thisBar = 0;
				Value[0] = Input[0];
				return;
			}

			// A rescan happens when the cached minimum's bar is Period or more bars back, or when
			// CurrentBar has dropped below thisBar. Example with Period 3: at bar 4 with the
			// minimum from bar 1, 4-1=3 triggers a rescan of bars 2 and 3.
			if((CurrentBar - runningBar >= Period) || (CurrentBar < thisBar))
			{
				runningMin = Double.MaxValue;
				// The scan runs from oldest to newest and uses <=, so a tie keeps the most recent
				// bar and delays the next rescan. The current bar is compared further down.
				for(int i = Math.Min(CurrentBar, Period - 1); i > 0; i--)
				{
					if(Input[i] <= runningMin)
					{
						runningMin = Input[i];
						runningBar = CurrentBar - i;
					}
				}
			}
			if(thisBar != CurrentBar)
			{
				lastMin = runningMin;
				lastBar = runningBar;
				thisBar = CurrentBar;
			}
			if(Input[0] <= lastMin) {
				runningMin = Input[0];
				runningBar = CurrentBar;
			}
			else
			{
				runningMin = lastMin;
				runningBar = lastBar;
			}
			Value[0] = runningMin;
		}

		#region Properties
		[NinjaScriptProperty]
		[Range(1, int.MaxValue)]
		[Display(ResourceType = typeof(NinjaTrader.Custom.Resource), Name = "Period", GroupName = "NinjaScriptParameters", Order = 0)]
		public int Period
		{ get; set; }

		#endregion

	}
}
