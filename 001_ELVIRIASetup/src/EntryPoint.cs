using System;
using System.IO;
using System.Linq;
using Foundation;
using Microsoft.FSharp.Core;
using Mono.Unix;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    /// <summary>The main entry point, as defined in Info.plist</summary>
    public static partial class EntryPoint
    {
        /// <summary>Find the executable inside the given app bundle.</summary>
        /// <param name="app">the app bundle directory</param>
        internal static UnixFileInfo getRoot(DirectoryInfo app)
        {
            // Takes the first file under Contents/MacOS with no extension; throws
            // InvalidOperationException if none exists, and with several such files the pick
            // follows enumeration order.
            var file = new DirectoryInfo(Path.Combine(app.FullName, "Contents", "MacOS"))
                .EnumerateFiles()
                .First(candidate => string.IsNullOrWhiteSpace(candidate.Extension));

            return new UnixFileInfo(file.FullName);
        }

        private static bool isAppBundle(DirectoryInfo directory)
        {
            // Only the name is checked, ordinal and case-sensitive; a folder named "X.APP" does
            // not match.
            return directory.Name.EndsWith(".app");
        }

        private static FSharpOption<Tuple<DirectoryInfo, DirectoryInfo>> withParent(DirectoryInfo directory)
        {
            var parent = directory.Parent;

            // The filesystem root has no parent, so it yields None instead of a pair.
            return parent == null
                ? FSharpOption<Tuple<DirectoryInfo, DirectoryInfo>>.None
                : FSharpOption<Tuple<DirectoryInfo, DirectoryInfo>>.Some(new Tuple<DirectoryInfo, DirectoryInfo>(directory, parent));
        }

        private static void ignoreProgress(Percentage _)
        {
        }

        internal static void onUpdate(FilePath path)
        {
            updateApp(path);
        }

        public static class Paths
        {
            /// <summary>Get subdirectory paths from the user's system folders.</summary>
            /// <param name="directory">the named directory</param>
            /// <param name="domains">the chosen system domain</param>
            internal static DirectoryInfo getAppSubdirectory(NSSearchPathDirectory directory, NSSearchPathDomain domains)
            {
                // Single() throws unless the search returns exactly one URL, so a domain mask
                // spanning several domains fails here.
                var path = NSFileManager.DefaultManager.GetUrls(directory, domains)
                    .Select(url => url.Path)
                    .ToArray()
                    .Single();

                // The bundle identifier scopes the folder per app, e.g. Application
                // Support/<identifier>/FenriNor/Setup; the directory is not created here.
                return new DirectoryInfo(Path.Combine(path, NSBundle.MainBundle.BundleIdentifier, "FenriNor", "Setup"));
            }
        }
    }
}
