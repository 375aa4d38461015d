using System.Diagnostics;
namespace g.m.Core;
internal static class ArchiveExtraction
{
    /// <summary>
    /// Logger is created once, from whatever Serilog.Log.Logger is when this class first
    /// initializes.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly global::Serilog.ILogger Logger =
        global::Serilog.Log.Logger.ForContext("SourceContext", "ELVIRIA.Core.ArchiveExtraction");

    /// <summary>
    /// Hidden from the debugger view like Logger; starts at zero as a static int.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static int InitState;
}
