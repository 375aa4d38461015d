/*
 * Reads configuration packages, which are zip archives with one top folder, and serves their
 * contents to device setup. Metadata comes straight from the archive entries, split into apps,
 * other files and settings.json. The full package lists the files under configPackageDirectory but
 * still reads its settings from the archive. GetExtractedFilePath turns those files back into
 * package-relative names. Delete removes the ConfigPackage folder and sets configPackageDirectory
 * to null, so the two members that read it throw NullReferenceException until it is set again.
 */
using System;
using System.IO;
using System.Linq;
using Foundation;
using Ionic.Zip;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Serilog.Events;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class ConfigPackage
    {
        /// <summary>What a package holds, read without extracting it; names are relative to its folder.</summary>
        public sealed record ConfigurationPackageMetadata(FSharpOption<JSON> Settings, FSharpList<string> Apps, FSharpList<string> Files);

        /// <summary>An extracted package: its files, settings.json aside, and its settings.</summary>
        public sealed record ConfigurationPackage(FSharpList<FilePath> Files, FSharpOption<JSON> Settings);

        /// <summary>The configuration packages of this user's data folder.</summary>
        public static IConfigPackage forBundle() =>
            new DefaultConfigPackage(
                EntryPoint.Paths.getAppSubdirectory(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User),
                Shared.serilogLogger<string>());

        public partial class DefaultConfigPackage
        {
            public DefaultConfigPackage(DirectoryInfo systemDataDirectory, FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger)
            {
                this.systemDataDirectory = systemDataDirectory;
                this.logger = logger;
            }

            /// <summary>
            /// Matches on the file name alone, so a settings.json in any subfolder is also left
            /// out.
            /// </summary>
            private static bool IsSettings(string path) => Path.GetFileName(path) == "settings.json";

            ConfigurationPackageMetadata IConfigPackage.GetConfigurationPackageMetadata(FilePath packagePath)
            {
                using var zipFile = ZipFile.Read(packagePath.Item);
                // Skips folder entries and any entry whose name contains MACOSX. An entry name
                // with no slash keeps its whole name below, because IndexOf returns -1.
                var entries = zipFile.Entries.Where(entry => !entry.IsDirectory && !entry.FileName.Contains("MACOSX")).ToList();
                // Entries sit in the package's top folder, which the names leave out.
                var names = entries.Select(entry => entry.FileName.Substring(entry.FileName.IndexOf('/') + 1))
                    .Where(name => !IsSettings(name))
                    .ToList();
                // ApkFiles picks the apps among the names. Files then gets the remaining names,
                // compared by FilePath value equality.
                var apps = ApkFiles(ListModule.OfSeq(names.Select(FilePath.NewFilePath)));
                return new ConfigurationPackageMetadata(
                    GetConfigurationPackageSettingsJson(entries),
                    ListModule.Map(FuncConvert.FromFunc<FilePath, string>(app => app.Item), apps),
                    ListModule.OfSeq(names.Where(name => !apps.Contains(FilePath.NewFilePath(name)))));
            }

            ConfigurationPackage IConfigPackage.GetConfigurationPackage(FilePath packagePath)
            {
                // The archive is opened only for its settings.json. The files come from the
                // extracted folder, sorted ordinally by full path so the order is the same on each
                // run.
                using var zipFile = ZipFile.Read(packagePath.Item);
                var files = configPackageDirectory
                    .EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(file => !IsSettings(file.Name))
                    .OrderBy(file => file.FullName, StringComparer.Ordinal)
                    .Select(file => FilePath.NewFilePath(file.FullName));
                return new ConfigurationPackage(ListModule.OfSeq(files), GetConfigurationPackageSettingsJson(zipFile.Entries));
            }

            /// <summary>
            /// With extracted folder /d/C, the file /d/C/media/v.mp4 gives "media/v.mp4", always
            /// with forward slashes.
            /// </summary>
            string IConfigPackage.GetExtractedFilePath(FilePath filePath) =>
                Path.GetRelativePath(configPackageDirectory.FullName, filePath.Item).Replace(Path.DirectorySeparatorChar, '/');

            void IConfigPackage.Delete()
            {
                // Deletes recursively by this fixed name under the data folder; a missing folder
                // is skipped without error.
                var extracted = new DirectoryInfo(Path.Combine(systemDataDirectory.FullName, "ConfigPackage"));
                if (extracted.Exists)
                {
                    logger.Invoke(LogEventLevel.Verbose).Invoke($"Deleting extracted configuration package {extracted.FullName}.");
                    extracted.Delete(true);
                }
                configPackageDirectory = null;
            }
        }
    }
}
