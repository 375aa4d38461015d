using System;
using System.IO;
using Microsoft.FSharp.Core;
using Serilog.Events;
using static ELVIRIA.Core.SharedTypes;
using static ELVIRIA.Setup.Shared;

namespace ELVIRIA.Setup
{
    public static partial class EntryPoint
    {
        /// <summary>The backend that headsets are set up for.</summary>
        internal static BackendEnvironment backendEnvironment = BackendEnvironment.Production;

        /// <summary>Applies a downloaded update; set once the window is ready.</summary>
        internal static FSharpFunc<FilePath, Unit> appUpdate;

        internal static FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger;

        /// <summary>The interface shipped beside the program.</summary>
        internal static Uri GetDefaultFrontendUri() =>
            new Uri(Path.Combine(AppContext.BaseDirectory, "frontend") + "/");

        internal static void ConfigureIsStagingEnv(bool isStagingEnv) =>
            backendEnvironment = isStagingEnv ? BackendEnvironment.Staging : BackendEnvironment.Production;

        internal static void ConfigureAppUpdate(FSharpFunc<FilePath, Unit> updateApp, FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> bridgeLogger)
        {
            appUpdate = updateApp;
            logger = bridgeLogger;
        }
    }
}
