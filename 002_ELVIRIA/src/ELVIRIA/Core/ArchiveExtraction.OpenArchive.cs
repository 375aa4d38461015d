using System.Diagnostics;
namespace ELVIRIA.Core;
public static partial class ArchiveExtraction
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

    /// <summary>
    /// Opens the archive for reading; each caller gets its own instance to dispose.
    /// </summary>
    internal static global::System.IO.Compression.ZipArchive openArchive(global::System.IO.FileInfo source) =>
        global::System.IO.Compression.ZipFile.OpenRead(source.FullName);
}
