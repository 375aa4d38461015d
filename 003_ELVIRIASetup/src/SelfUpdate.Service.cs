using System;
using System.Diagnostics;
using System.IO;
using Foundation;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Serilog.Events;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class SelfUpdate
    {
        public partial class SelfUpdateService
        {
            public SelfUpdateService(FSharpFunc<FilePath, Unit> updateApp, FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger, FileHelper.IFileHelper fileHelper, Adb.IAdb adb, LocalConfiguration localConfiguration)
            {
                this.updateApp = updateApp;
                this.logger = logger;
                this.fileHelper = fileHelper;
                this.adb = adb;
                LocalConfiguration = localConfiguration;
            }

            /// <summary>The update channel of this platform and the extension of its update files.</summary>
            public LocalConfiguration LocalConfiguration { get; }

            /// <summary>Saves the download in the updates folder, named by the version the address ends with.</summary>
            public void DownloadUpdate(Uri uri, FSharpFunc<Percentage, Unit> onProgress)
            {
                var fileName = GetLastNamePart(uri, null) + LocalConfiguration.UpdateFileExtension;
                logger.Invoke(LogEventLevel.Information).Invoke($"Downloading update {fileName} from {uri}.");
                fileHelper.DownloadUpdate(uri, fileName, onProgress);
            }

            public bool IsUpdatePending(NuGetVersion currentVersion) => GetNewVersionFilePath(currentVersion) != null;

            /// <summary>Stops the adb server, whose files the update replaces, then applies the update.</summary>
            public void Update(FilePath filePath)
            {
                adb.KillServer();
                updateApp.Invoke(filePath);
            }
        }

        /// <summary>
        /// Self-update for this machine: the Windows installer channel, or elsewhere the zip
        /// channel that updates the app bundle. The extracted configuration package is deleted
        /// first either way.
        /// </summary>
        public static ISelfUpdate selfUpdateForPlatform(ConfigPackage.IConfigPackage configPackageHelper)
        {
            var isWindows = OperatingSystem.IsWindows();
            var localConfiguration = isWindows
                ? new LocalConfiguration(".exe", Core.Configuration.GraphQL.ContentChannelApiIds.Setup.Windows)
                : new LocalConfiguration(".zip", Core.Configuration.GraphQL.ContentChannelApiIds.Setup.MacZipForSelfUpdate);
            Action<FilePath> platformUpdate = isWindows ? runInstaller : EntryPoint.onUpdate;
            var update = FuncConvert.FromAction<FilePath>(filePath =>
            {
                configPackageHelper.Delete();
                platformUpdate(filePath);
            });
            var dataDirectory = EntryPoint.Paths.getAppSubdirectory(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User);
            var adbPath = Path.Combine(AppContext.BaseDirectory, "platform-tools", isWindows ? "adb.exe" : "adb");
            return new SelfUpdateService(
                update,
                Shared.serilogLogger<string>(),
                new FileHelper.DefaultFileHelper(dataDirectory),
                new Adb.AdbClient(Shared.serilogLogger<object>(), adbPath),
                localConfiguration);
        }

        /// <summary>Starts the downloaded installer, which replaces this program, and ends it.</summary>
        private static void runInstaller(FilePath installer)
        {
            Process.Start(new ProcessStartInfo(installer.Item) { UseShellExecute = true });
            Environment.Exit(0);
        }
    }
}
