// Stand-in for the platform's instrument definitions (NinjaTrader.Cbi): an instrument's full name
// and its master instrument, as the scripts read them. Not the platform's code.
namespace NinjaTrader.Cbi
{
	public enum InstrumentType
	{
		Future,
		Forex,
		Stock,
		Index
	}

	public class MasterInstrument
	{
		public MasterInstrument(string name, InstrumentType instrumentType, double tickSize, double pointValue)
		{
			Name			= name;
			InstrumentType	= instrumentType;
			TickSize		= tickSize;
			PointValue		= pointValue;
		}

		public string Name { get; private set; }
		public InstrumentType InstrumentType { get; private set; }
		public double TickSize { get; private set; }
		public double PointValue { get; private set; }
	}

	public class Instrument
	{
		public Instrument(string fullName, MasterInstrument masterInstrument)
		{
			FullName			= fullName;
			MasterInstrument	= masterInstrument;
		}

		public string FullName { get; private set; }
		public MasterInstrument MasterInstrument { get; private set; }
	}
}
