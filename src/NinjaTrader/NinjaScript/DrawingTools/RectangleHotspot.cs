/*
 * Declares two enums for drawing tools: an internal choice between time and price highlighting,
 * and a public set of five text placements tied to a type converter named by string.
 */
#region Using declarations
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Custom;
#endregion

namespace NinjaTrader.NinjaScript.DrawingTools
{
	internal enum RegionHighlightMode
	{
		Time,
		Price
	}

	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition
	{
		BottomLeft,
		BottomRight,
		Center,
		TopLeft,
		TopRight
	}
}
