/*
 * Replaces the app bundle that holds the running program with the bundle inside a zip archive,
 * then relaunches from it. The bundle is found by climbing from the program's folder through its
 * parents until isAppBundle accepts one. The archive is extracted synchronously into a new
 * temporary folder, and the first bundle found there is moved into the old bundle's place. The
 * file that getRoot returns gets execute bits, is started, and this process exits with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ELVIRIA.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Mono.Unix;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class EntryPoint
    {
        /// <summary>
        /// Replaces the running app bundle with the one in the zip update, then starts the new
        /// executable and ends this one.
        /// </summary>
        internal static void updateApp(FilePath path)
        {
            var bundle = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs one level per pass; withParent giving null ends the climb with an error,
            // before anything has been extracted or deleted.
            while (!isAppBundle(bundle))
            {
                var pair = withParent(bundle);
                if (pair == null)
                    throw new InvalidOperationException($"Cannot update: the program at {AppContext.BaseDirectory} is not inside an app bundle.");
                bundle = pair.Value.Item2;
            }

            var extracted = Directory.CreateTempSubdirectory("ELVIRIA.Setup.Update-");
            FSharpAsync.RunSynchronously(
                ArchiveExtraction.extract(extracted, FuncConvert.FromAction<Percentage>(ignoreProgress), new FileInfo(path.Item)), null, null);
            var update = extracted.EnumerateDirectories("*.app", SearchOption.AllDirectories).FirstOrDefault(isAppBundle)
                ?? throw new InvalidOperationException($"Cannot update: {path.Item} holds no app bundle.");

            // The old bundle is deleted first because Directory.Move throws when the destination
            // already exists.
            bundle.Delete(true);
            Directory.Move(update.FullName, bundle.FullName);

            // Extraction loses the execute bits.
            var root = getRoot(bundle);
            root.FileAccessPermissions |= FileAccessPermissions.UserExecute | FileAccessPermissions.GroupExecute | FileAccessPermissions.OtherExecute;
            Process.Start(root.FullName);
            Environment.Exit(0);
        }
    }
}
