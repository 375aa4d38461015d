using Microsoft.FSharp.Core;
using Serilog;
using Serilog.Events;
using SpiderEye.Bridge;

namespace ELVIRIA.Setup
{
    public static partial class Shared
    {
        /// <summary>Calls the named page function with the payload and waits for its result.</summary>
        public static TResult invoke<TPayload, TResult>(IWebviewBridge bridge, string id, TPayload payload) =>
            bridge.InvokeAsync<TResult>(id, payload).GetAwaiter().GetResult();

        /// <summary>Logs through Serilog's shared logger.</summary>
        internal static FSharpFunc<LogEventLevel, FSharpFunc<T, Unit>> serilogLogger<T>() =>
            FuncConvert.FromFunc<LogEventLevel, T, Unit>((level, message) =>
            {
                Log.Write(level, "{Message}", message);
                return null;
            });
    }
}
