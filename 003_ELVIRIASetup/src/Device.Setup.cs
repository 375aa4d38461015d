/*
 * Provides headset setup steps over the adb, file and configuration package services passed to
 * DeviceSetup. The single steps install an app, copy a package file under /sdcard, start the
 * client once and grant it storage access. SetUpWithConfigPackage extracts the package, splits its
 * files into apps and other files, and hands them to SetUp together with the downloaded
 * dependencies and the serialized settings. retry wraps a step with repeated attempts.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Serilog.Events;
using static ELVIRIA.Core.SharedTypes;
using static ELVIRIA.Setup.Adb;
using static ELVIRIA.Setup.ConfigPackage;
using static ELVIRIA.Setup.FileHelper;
using static ELVIRIA.Setup.Shared;

namespace ELVIRIA.Setup
{
    public static partial class Device
    {
        /// <summary>Runs action with up to retries extra attempts, running before each retry.</summary>
        internal static T retry<T>(int retries, FSharpFunc<Unit, Unit> before, FSharpFunc<Unit, T> action) =>
            RetryLoop(before, action, retries);

        public partial class DeviceSetup
        {
            public DeviceSetup(FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger, IFileHelper fileHelper, IConfigPackage configPackageHelper, IAdb adb)
            {
                this.logger = logger;
                this.fileHelper = fileHelper;
                this.configPackageHelper = configPackageHelper;
                this.adb = adb;
            }

            public void InstallApp(AdbName adbName, string path) =>
                adb.Install(adbName, FilePath.NewFilePath(path));

            /// <summary>Copies a file of the package to the same path under the headset's /sdcard.</summary>
            public void AddFile(AdbName adbName, string path)
            {
                // The headset path mirrors the package path, so media/v.mp4 becomes
                // /sdcard/media/v.mp4. Its parent, /sdcard/media, is created before the push.
                var destination = "/sdcard/" + configPackageHelper.GetExtractedFilePath(FilePath.NewFilePath(path));
                adb.CreateDirectory(adbName, DirectoryPath.NewDirectoryPath(destination.Substring(0, destination.LastIndexOf('/'))));
                adb.PushFile(adbName, FilePath.NewFilePath(path), destination);
            }

            /// <summary>Runs the client once, so that it can become the device owner.</summary>
            public void StartClientApp(AdbName adbName) =>
                adb.StartActivity(adbName, Configuration.SelfClosingActivity.ComponentName, null, FSharpList<Tuple<string, string>>.Empty);

            /// <summary>Lets the client read what setup writes to /sdcard.</summary>
            public void GrantClientAppPermissions(AdbName adbName) =>
                adb.GrantPermission(adbName, Core.Configuration.Package.Name, Permission.NewPermission("MANAGE_EXTERNAL_STORAGE"));

            void IDevice.SetUpWithConfigPackage(AdbName adbName, FSharpOption<DeviceTitle> deviceTitle, BackendEnvironment backendEnvironment, FilePath configPackage, FSharpOption<ConfiguredEndpoints> configuredEndpoints, FSharpFunc<SetupProgress, Unit> onProgress)
            {
                // Extraction must come first, because GetConfigurationPackage lists the files of
                // the extracted folder, not the archive.
                configPackageHelper.ExtractConfigurationPackage(configPackage);
                var package = configPackageHelper.GetConfigurationPackage(configPackage);
                // Apps are the package's APK files. The non-app list below keeps every other file,
                // compared by path value. Dependencies are all APKs in the data folder's
                // Dependencies folder, passed by full path.
                var apps = ApkFiles(package.Files);
                SetUp(
                    adbName,
                    ListModule.OfSeq(fileHelper.GetDependencyFiles().Select(file => FilePath.NewFilePath(file.FullName))),
                    apps,
                    ListModule.Filter(FuncConvert.FromFunc<FilePath, bool>(file => !apps.Contains(file)), package.Files),
                    backendEnvironment,
                    null,
                    SerializeSettings(deviceTitle, package.Settings),
                    configuredEndpoints,
                    onProgress);
            }
        }
    }
}
