#region Using declarations
using System.Windows.Media;
using System.Xml.Serialization;

#endregion
//This namespace holds Drawing tools in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.DrawingTools
{
	/// <summary>
	/// Adds no members, so it behaves exactly like the inherited PriceLevel tool.
	/// </summary>
	public class TrendLevel : PriceLevel
	{
		public TrendLevel()
		{
			
		}
	}
}
