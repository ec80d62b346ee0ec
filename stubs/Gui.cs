// Stand-in for the platform's user interface types and resources: plots, fonts, brushes (WPF is not
// on this machine), the user data folder and the resource strings. Not the platform's code.
using System;
using System.ComponentModel;
using System.IO;

namespace System.Windows.Media
{
	public class Brush
	{
		public Brush(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public static class Brushes
	{
		public static readonly Brush Purple		= new Brush("Purple");
		public static readonly Brush Gold		= new Brush("Gold");
		public static readonly Brush LawnGreen	= new Brush("LawnGreen");
		public static readonly Brush Green		= new Brush("Green");
		public static readonly Brush DarkCyan	= new Brush("DarkCyan");
	}
}

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper
	{
		Solid
	}

	public class Plot
	{
		public string Name { get; set; }
		public System.Windows.Media.Brush Brush { get; set; }
		public DashStyleHelper DashStyleHelper { get; set; }
		public int Width { get; set; }
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class SimpleFont
	{
		public SimpleFont(string family, double size)
		{
		}
	}
}

namespace NinjaTrader.Gui.SuperDom { }
namespace NinjaTrader.Vendor { }
namespace NinjaTrader.Core.FloatingPoint { }

namespace NinjaTrader.Core
{
	public static class Globals
	{
		static Globals()
		{
			UserDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "NinjaTrader 8");
		}

		/// <summary>The platform's user data folder; tests may point it elsewhere.</summary>
		public static string UserDataDir { get; internal set; }
	}
}

namespace NinjaTrader.Custom
{
	public static class Resource
	{
		public static string NinjaScriptIndicatorNameMIN { get { return "MIN"; } }
		public static string NinjaScriptIndicatorDescriptionMIN { get { return "Lowest value over the last Period bars."; } }
	}

	/// <summary>Converts an enum to and from the text of its values.</summary>
	public class ResourceEnumConverter : EnumConverter
	{
		public ResourceEnumConverter(Type type) : base(type)
		{
		}
	}
}
