using System;
using System.Diagnostics;
using NinjaTrader.NinjaScript.DrawingTools;

internal static class ExceptionHelpers
{
    public static int LineNumber(this Exception ex)
    {
        var st = new StackTrace(ex, true);
        // The last frame is the outermost method in the exception's trace, not where it was
        // thrown.
        var frame = st.GetFrame(st.FrameCount - 1);
        // Returns 0 when no debug symbols are available.
        return frame.GetFileLineNumber();
    }
}
