/*
 * Extracts a zipped configuration package into a "ConfigPackage" folder under the system data
 * directory and records the top-level folder found there for later use. Before anything is
 * written, each entry's resolved path is checked against the extraction root, and one escaping
 * entry aborts the whole extraction. Helpers filter APK paths and locate the settings.json entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Serilog.Events;
using static ELVIRIA.Setup.Shared;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class ConfigPackage
    {
        /* Configuration package */

        public interface IConfigPackage
        {
            ConfigurationPackageMetadata GetConfigurationPackageMetadata(FilePath packagePath);
            void ExtractConfigurationPackage(FilePath packagePath);
            ConfigurationPackage GetConfigurationPackage(FilePath packagePath);
            string GetExtractedFilePath(FilePath filePath);
            void Delete();
        }

        /// <summary>
        /// Matches ".apk" anywhere in the lower-cased path, so "Game.APK.bak" also passes.
        /// </summary>
        internal static FSharpList<FilePath> ApkFiles(FSharpList<FilePath> files) =>
            ListModule.Filter(FuncConvert.FromFunc<FilePath, bool>(path => path.Item.ToLower().Contains(".apk")), files);

        public partial class DefaultConfigPackage : IConfigPackage
        {
            internal DirectoryInfo systemDataDirectory;
            internal FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger;
            /// <summary>
            /// Filled in by ExtractConfigurationPackage with the package's top-level folder, or set
            /// directly through the property.
            /// </summary>
            internal DirectoryInfo configPackageDirectory;

            public DirectoryInfo ConfigPackageDirectory
            {
                get => configPackageDirectory;
                set => configPackageDirectory = value;
            }

            /// Returns the ConfigurationPackages settings.json file as a JSON object.
            public FSharpOption<JSON> GetConfigurationPackageSettingsJson(IEnumerable<ZipEntry> zipEntries)
            {
                // Takes the first entry whose name contains "settings.json" at any depth, e.g.
                // "pkg/settings.json"; None if nothing matches.
                var settingsFile = zipEntries.FirstOrDefault(file => file.FileName.Contains("settings.json"));
                return settingsFile == null
                    ? FSharpOption<JSON>.None
                    : FSharpOption<JSON>.Some(JSON.FromFile(settingsFile));
            }

            void IConfigPackage.ExtractConfigurationPackage(FilePath packagePath)
            {
                string filePath = packagePath.Item;
                logger.Invoke(LogEventLevel.Verbose).Invoke($"Extracting configuration package files from {filePath}.");

                string tempDirPath = Path.Combine(systemDataDirectory.FullName, "ConfigPackage");

                var tempDir = new DirectoryInfo(tempDirPath);
                // Clears a previous extraction so its files can't mix with this package's.
                if (tempDir.Exists) Directory.Delete(tempDirPath, true);

                using var zipFile = ZipFile.Read(filePath);
                string extractRoot = Path.GetFullPath(tempDirPath);
                // The trailing separator keeps a sibling such as "ConfigPackage2" from passing the
                // prefix test below.
                string extractRootPrefix = extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? extractRoot
                    : extractRoot + Path.DirectorySeparatorChar;
                foreach (var entry in zipFile)
                {
                    string destination = Path.GetFullPath(Path.Combine(extractRoot, entry.FileName));
                    // All entries are checked before ExtractAll runs, so a rejected package leaves
                    // nothing extracted.
                    if (!destination.StartsWith(extractRootPrefix, StringComparison.Ordinal) &&
                        !string.Equals(destination, extractRoot, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException($"Entry {entry.FileName} in {filePath} points outside the extraction folder.");
                    }
                }
                zipFile.ExtractAll(tempDirPath);

                var tempDirInfo = new DirectoryInfo(tempDirPath);
                // Drops macOS metadata folders like "__MACOSX"; if no folder remains, dirs[0]
                // throws IndexOutOfRangeException.
                var dirs = tempDirInfo.GetDirectories().Where(directory => !directory.Name.Contains("MACOSX")).ToArray();

                configPackageDirectory = dirs[0];
            }
        }
    }
}
