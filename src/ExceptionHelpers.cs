using System;
using System.Diagnostics;
using NinjaTrader.NinjaScript.DrawingTools;

internal static class ExceptionHelpers
{
    public static int LineNumber(this Exception ex)
    {
        var st = new StackTrace(ex, true);
        // The first frame is where the exception was thrown.
        var frame = st.GetFrame(0);
        // Returns 0 when no debug symbols are available.
        return frame.GetFileLineNumber();
    }
}
