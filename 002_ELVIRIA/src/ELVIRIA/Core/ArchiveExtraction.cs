/*
 * Extracts a zip archive into a directory as F# async workflows and reports progress as a
 * percentage. extract opens the archive once to list entry paths, skipping any whose path contains
 * "__MACOSX" in any letter case, and sums their uncompressed lengths. It then runs extractEntry on
 * those paths in parallel, limited to the processor count. extractEntry checks that the entry
 * stays inside the target, then creates a directory or copies file data to disk. Copied byte
 * counts feed one running total shared by all entries and guarded by a lock. Serilog context
 * properties Source, Target and Entry are pushed for the life of each workflow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Serilog;
using Serilog.Context;
using static ELVIRIA.Core.SharedTypes;
using Unit = Microsoft.FSharp.Core.Unit;

namespace ELVIRIA.Core
{
    public static partial class ArchiveExtraction
    {
        /// <summary>
        /// Logger tagged with this class as its source context, used for the Verbose and Debug
        /// messages below.
        /// </summary>
        internal static ILogger logger { get; } = Log.ForContext(typeof(ArchiveExtraction));

        /// <summary>
        /// The Delay, Using and Zero calls on this builder mirror an F# async computation
        /// expression, so nothing runs until the returned async is started. Each Using disposes its
        /// resource once the inner workflow finishes.
        /// </summary>
        private static FSharpAsyncBuilder asyncBuilder => ExtraTopLevelOperators.DefaultAsyncBuilder;

        /// <summary>
        /// Extract <paramref name="entry"/> into <paramref name="target"/>.
        /// </summary>
        internal static FSharpAsync<Unit> extractEntry(DirectoryInfo target, FSharpFunc<int, Unit> reportBytesRead, ZipArchiveEntry entry) =>
            asyncBuilder.Delay(FuncConvert.FromFunc<FSharpAsync<Unit>>(() =>
                asyncBuilder.Using(LogContext.PushProperty("Target", target, true),
                    FuncConvert.FromFunc<IDisposable, FSharpAsync<Unit>>(targetContext =>
                        asyncBuilder.Using(LogContext.PushProperty("Entry", entry, true),
                            FuncConvert.FromFunc<IDisposable, FSharpAsync<Unit>>(entryContext =>
                            {
                                // Work out some common values.
                                long expectedLength = entry.Length;
                                // If entry.FullName is rooted, Path.Combine returns it unchanged.
                                // The containment check below then rejects it unless it still lies
                                // under target.
                                string expectedPath =
                                    Path.Combine(target.FullName,
                                        entry.FullName);

                                // The entry must resolve to a location within the target.
                                string targetRoot =
                                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.FullName));
                                // GetFullPath collapses ".." segments, so entry "a/../../x" under
                                // target /out resolves to /x. Trimming trailing separators on both
                                // paths lets them be compared as plain strings.
                                string resolvedPath =
                                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedPath));
                                // Accepts only the root itself or a path under root plus a
                                // separator. The separator stops a sibling such as /out2 from
                                // matching /out. For example, entry "../out2/f" with target /out
                                // resolves to /out2/f, fails both tests, and throws. The
                                // comparison is ordinal and therefore case-sensitive.
                                if (!string.Equals(resolvedPath, targetRoot, StringComparison.Ordinal) &&
                                    !resolvedPath.StartsWith(targetRoot + Path.DirectorySeparatorChar,
                                        StringComparison.Ordinal))
                                    throw new IOException(
                                        $"Invalid entry: Entry '{entry.FullName}' resolves outside of the target directory.");

                                // See if this entry corresponds to a directory.
                                // We can't extract directories and expect to have
                                // the hierarchy be maintained, so ignore them.
                                if (Path.GetFileName(expectedPath).Length is 0)
                                {
                                    // Error if there's actually data.
                                    if (expectedLength is not 0L)
                                        throw new IOException(
                                            $"Unexpected data: A directory for entry '{entry.FullName}' has data of non-zero length {expectedLength}.");

                                    // Create the directory.
                                    return asyncBuilder.Delay(FuncConvert.FromFunc<FSharpAsync<Unit>>(() =>
                                    {
                                        // A directory entry is recognised by an empty file name,
                                        // meaning its path ends in a separator, such as "docs/".
                                        logger.Verbose("Creating directory at {Path}.",
                                            expectedPath);
                                        // CreateDirectory also creates any missing parents, and
                                        // does nothing if the directory already exists.
                                        Directory.CreateDirectory(expectedPath);
                                        // Zero yields a completed unit workflow, so directory
                                        // entries produce no data and report no bytes.
                                        return asyncBuilder.Zero();
                                    }));
                                }
                                else
                                {
                                    // Create the parent directory if it
                                    // doesn't already exist.
                                    FileInfo expectedPathInfo =
                                        new FileInfo(expectedPath);
                                    // The @ operator makes Serilog destructure the DirectoryInfo
                                    // rather than log only its string form.
                                    logger.Verbose("Creating {@Directory}.",
                                        expectedPathInfo.Directory);
                                    // Entries may appear in any order, so a file can come before
                                    // its folder's own entry. Opening with FileMode.Create does
                                    // not create missing folders, so the parent must exist first.
                                    expectedPathInfo.Directory.Create();

                                    // The nested Using calls dispose the file stream before the
                                    // entry stream.
                                    logger.Verbose("Opening entry.");
                                    // FileShare.None keeps other handles off the file while it is
                                    // written. FileMode.Create overwrites any existing file at
                                    // that path.
                                    return asyncBuilder.Using(entry.Open(),
                                        FuncConvert.FromFunc<Stream, FSharpAsync<Unit>>(archiveStream =>
                                            asyncBuilder.Using(expectedPathInfo
                                                    .Open(FileMode.Create,
                                                        FileAccess.Write, FileShare.None),
                                                FuncConvert.FromFunc<FileStream, FSharpAsync<Unit>>(fileStream =>
                                                {
                                                    // The workflow returned here runs later, when the
                                                    // async is started, after the directory has already
                                                    // been created synchronously above.
                                                    logger.Debug("Extracting entry.");
                                                    // The copy is given reportBytesRead, which is how
                                                    // this entry's bytes reach the shared progress total
                                                    // in extract.
                                                    return Extensions.CopyToAsync(archiveStream, fileStream,
                                                        reportBytesRead, null);
                                                }))));
                                }
                            }))))));

        /// <summary>
        /// Extract <paramref name="source"/> into <paramref name="target"/>.
        /// </summary>
        public static FSharpAsync<Unit> extract(DirectoryInfo target,
            FSharpFunc<Percentage, Unit> reportProgress, FileInfo source) =>
            asyncBuilder.Delay(FuncConvert.FromFunc<FSharpAsync<Unit>>(() =>
                asyncBuilder.Using(LogContext.PushProperty("Source", source, true),
                    FuncConvert.FromFunc<IDisposable, FSharpAsync<Unit>>(sourceContext =>
                        asyncBuilder.Using(LogContext.PushProperty("Target", target, true),
                            FuncConvert.FromFunc<IDisposable, FSharpAsync<Unit>>(targetContext =>
                                // Open the archive.
                                asyncBuilder.Using(openArchive(source),
                                    FuncConvert.FromFunc<ZipArchive, FSharpAsync<Unit>>(archive =>
                                    {
                                        // The paths of the entries to extract.
                                        IEnumerable<string> entryPaths =
                                            archive.Entries.Select(entry => entry.FullName)
                                                .Where(path =>
                                                    path.Contains("__MACOSX",
                                                        StringComparison.OrdinalIgnoreCase) is
                                                        false);

                                        // Compute the total size of all the relevant entries.
                                        // Keep track of this locally in case we need it.
                                        long totalLength =
                                            entryPaths.Sum(path => archive.GetEntry(path).Length);

                                        // Track how many bytes we're extracted, and report the
                                        // percentage of the total size across all entry paths.
                                        long totalBytesExtracted = 0;
                                        // Entries are extracted concurrently, so byte reports can
                                        // arrive from several threads at once. The lock keeps the
                                        // running total and the reports consistent.
                                        object lockObject = new object();
                                        // One callback serves all entries, which is why the total
                                        // is kept here rather than per entry.
                                        FSharpFunc<int, Unit> reportBytesExtracted = FuncConvert.FromAction<int>(read =>
                                        {
                                            lock (lockObject)
                                            {
                                                // The total is updated inside the lock, so no
                                                // concurrent additions are lost.
                                                totalBytesExtracted += read;
                                                // For example, with totalLength 2000 and 500 bytes
                                                // extracted so far, this computes 100 × 0.25 = 25.0.
                                                // Because the numerator counts only bytes from
                                                // filtered entries, it matches the denominator.
                                                Percentage percentageExtracted =
                                                    Percentage.NewPercentage(
                                                        100.0 *
                                                        ((double)totalBytesExtracted /
                                                         (double)totalLength));
                                                // Calling reportProgress while holding the lock
                                                // means the callback is never run concurrently, and
                                                // it sees the percentages in order.
                                                reportProgress.Invoke(percentageExtracted);
                                            }
                                        });

                                        // Delay defers the log message and the parallel run until
                                        // the returned async is started.
                                        return asyncBuilder.Delay(FuncConvert.FromFunc<FSharpAsync<Unit>>(() =>
                                        {
                                            // Extract each entry async.
                                            logger.Debug(
                                                "Extracting archive with {Parallelism}.",
                                                Environment.ProcessorCount
                                            );
                                            // Each task opens its own ZipArchive on source because
                                            // one ZipArchive and its entry streams are not meant
                                            // for concurrent use. entryPaths is a deferred LINQ
                                            // query, so it is enumerated again here over the outer
                                            // archive, which stays open because its Using encloses
                                            // this whole workflow.
                                            return AsyncSeq.iterAsyncParallelThrottled(
                                                Environment.ProcessorCount,
                                                FuncConvert.FromFunc<string, FSharpAsync<Unit>>(path =>
                                                    asyncBuilder.Using(openArchive(source),
                                                        FuncConvert.FromFunc<ZipArchive, FSharpAsync<Unit>>(singleAccessArchive =>
                                                            extractEntry(target, reportBytesExtracted,
                                                                singleAccessArchive.GetEntry(path))))),
                                                AsyncSeq.ofSeq(entryPaths));
                                        }));
                                    }))))))));
    }
}
