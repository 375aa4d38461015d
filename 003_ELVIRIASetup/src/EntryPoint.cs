/*
 * Launches a desktop webview window that serves a frontend from a local folder and talks to it
 * over a JSON bridge. Main reads the `--frontend`, `--environment` and `--devTools` arguments,
 * installs the content provider, then creates the window, bridge and config package. It wires app
 * updating and close handling before running the window. Log messages travel to the frontend as
 * "log" bridge calls. A close attempt is first cancelled while the frontend is asked whether
 * closing is allowed; only a yes (or a failed query) deletes the config package and really closes
 * the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Serilog.Events;
using SpiderEye;
using SpiderEye.Bridge;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class EntryPoint
    {
        private sealed class ContentProvider : IContentProvider
        {
            private readonly Uri frontendUri;

            public ContentProvider(Uri frontendUri)
            {
                this.frontendUri = frontendUri;
            }

            Task<Stream> IContentProvider.GetStreamAsync(Uri uri)
            {
                // The request's unescaped path is resolved under the frontend URI's local path, so
                // `/index.html` maps to `index.html` inside that folder; File.OpenRead throws if
                // the file is absent.
                var filePath = Path.Combine(frontendUri.LocalPath, uri.GetComponents(UriComponents.Path, UriFormat.Unescaped));
                return Task.FromResult<Stream>(File.OpenRead(filePath));
            }
        }

        private sealed class JsonConverter : IJsonConverter
        {
            /// <summary>
            /// Raw JSON text is wrapped in the `JSON` case and handed to the core deserializer; the
            /// overload below resolves the target type at runtime instead.
            /// </summary>
            T IJsonConverter.Deserialize<T>(string json) =>
                ELVIRIA.Core.Json.deserialize<T>(JSON.NewJSON(json));

            object IJsonConverter.Deserialize(string json, Type type) =>
                ELVIRIA.Core.Json.deserializeAtRuntime(type, JSON.NewJSON(json));
        }

        private static Unit Log(IWebviewBridge bridge, LogEventLevel level, object message) =>
            InvokeLog(bridge, new { message, level });

        private static Unit InvokeLog<TPayload>(IWebviewBridge bridge, TPayload payload) =>
            Shared.invoke<TPayload, Unit>(bridge, "log", payload);

        /// <summary>
        /// Curried F# function form, as ConfigureAppUpdate expects, routing each level and message
        /// to the frontend log.
        /// </summary>
        private static FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> BridgeLog(IWebviewBridge bridge) =>
            FuncConvert.FromFunc<LogEventLevel, string, Unit>((level, message) => Log(bridge, level, message));

        /// <summary>
        /// Logging here is itself a bridge call, so its own failure is swallowed; returning true
        /// lets the window close even when the frontend cannot answer.
        /// </summary>
        private static bool OnCloseQueryFailed(IWebviewBridge bridge, Exception exn)
        {
            try
            {
                Log(bridge, LogEventLevel.Warning, new { exn, message = "Closing window: `isWindowCloseAllowed()` invocation failed." });
            }
            catch (Exception)
            {
            }
            return true;
        }

        private static async Task CloseWindowIfAllowedAsync(Window window, IWebviewBridge bridge, ConfigPackage.IConfigPackage configPackageHelper, CancelableEventHandler windowClosingHandler)
        {
            bool isWindowCloseAllowed;
            try
            {
                isWindowCloseAllowed = await bridge.InvokeAsync<bool>("isWindowCloseAllowed", null);
            }
            catch (Exception exn)
            {
                isWindowCloseAllowed = OnCloseQueryFailed(bridge, exn);
            }

            // The handler is detached before Close so the Closing event does not cancel again;
            // Application.Invoke runs Close on the UI thread, since this code runs on a Task.Run
            // thread.
            if (isWindowCloseAllowed)
            {
                configPackageHelper.Delete();
                window.Closing -= windowClosingHandler;
                Application.Invoke(window.Close);
            }
        }

        private static void OnFrontendLoadFinished(Window window, IWebviewBridge bridge, ConfigPackage.IConfigPackage configPackageHelper)
        {
            SelfUpdate.ISelfUpdate updater = SelfUpdate.selfUpdateForPlatform(configPackageHelper);
            var updateApp = FuncConvert.FromAction<FilePath>(filePath => updater.Update(filePath));
            ConfigureAppUpdate(updateApp, BridgeLog(bridge));

            // Declared as null first so the lambda can reference itself and later be removed.
            CancelableEventHandler windowClosingHandler = null;
            windowClosingHandler = (_, args) =>
            {
                Task.Run(() => CloseWindowIfAllowedAsync(window, bridge, configPackageHelper, windowClosingHandler));
                // Cancellation is set synchronously; the asynchronous query decides afterwards
                // whether to close.
                args.Cancel = true;
            };
            window.Closing += windowClosingHandler;
        }

        /// <summary>
        /// Returns the index of the name itself, not of its value, and null when the name is absent
        /// or is the last argument: `["--frontend","x"]` gives 0, `["--frontend"]` gives null.
        /// </summary>
        private static int? FindArgumentValueIndex(string[] args, string name)
        {
            var argIndex = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
            return argIndex >= 0 && argIndex + 1 < args.Length ? argIndex : (int?)null;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            Uri frontendUri;
            var frontendIndex = FindArgumentValueIndex(args, "--frontend");
            if (frontendIndex.HasValue)
            {
                var value = args[frontendIndex.Value + 1];
                if (!Uri.TryCreate(value, UriKind.Absolute, out frontendUri))
                {
                    throw new Exception($"Command line argument '--frontend' is specified, but its value '{value}' is not an absolute URI.");
                }
            }
            else
            {
                frontendUri = GetDefaultFrontendUri();
            }

            var environmentIndex = FindArgumentValueIndex(args, "--environment");
            // A missing value or any value other than "Staging" (case-insensitive) means not
            // staging.
            var isStagingEnv = environmentIndex.HasValue
                && args[environmentIndex.Value + 1].Equals("Staging", StringComparison.OrdinalIgnoreCase);
            ConfigureIsStagingEnv(isStagingEnv);

            // A bare flag, so only its presence matters.
            var isDevToolsEnabled = args.Any(arg => arg.Equals("--devTools", StringComparison.OrdinalIgnoreCase));

            Application.ContentProvider = new ContentProvider(frontendUri);

            using (var window = new Window())
            {
                window.EnableDevTools = isDevToolsEnabled;

                IWebviewBridge bridge = new WebviewBridge(window, new JsonConverter());
                var configPackageHelper = ConfigPackage.forBundle();

                // Update and close handlers are registered before Run starts the event loop.
                OnFrontendLoadFinished(window, bridge, configPackageHelper);

                // Blocks until the window closes, loading index.html through the content provider;
                // the window is then disposed and 0 returned.
                Application.Run(window, "index.html");
            }

            return 0;
        }
    }
}
