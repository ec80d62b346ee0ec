// Stand-in for the platform's drawing tools (NinjaTrader.NinjaScript.DrawingTools): Draw records each
// drawing object under its tag on its owner, in place of the chart renderer. Not the platform's code.
using System;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	/// <summary>The platform's price level drawing object; nothing of it is called.</summary>
	public class PriceLevel
	{
	}

	/// <summary>What a drawing object would show: its kind, its two anchors and its brush.</summary>
	public class DrawingObject
	{
		public string Kind { get; internal set; }
		public DateTime StartTime { get; internal set; }
		public double StartY { get; internal set; }
		public DateTime EndTime { get; internal set; }
		public double EndY { get; internal set; }
		public Brush Brush { get; internal set; }
	}

	public static class Draw
	{
		public static DrawingObject Rectangle(Indicator owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, Brush areaBrush, int areaOpacity)
		{
			return Record(owner, "Rectangle", tag, startTime, startY, endTime, endY, brush);
		}

		public static DrawingObject Line(Indicator owner, string tag, bool isAutoScale, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush, DashStyleHelper dashStyle, int width)
		{
			return Record(owner, "Line", tag, startTime, startY, endTime, endY, brush);
		}

		private static DrawingObject Record(Indicator owner, string kind, string tag, DateTime startTime, double startY, DateTime endTime, double endY, Brush brush)
		{
			var drawn = new DrawingObject { Kind = kind, StartTime = startTime, StartY = startY, EndTime = endTime, EndY = endY, Brush = brush };
			owner.DrawObjects[tag] = drawn;
			return drawn;
		}
	}
}
