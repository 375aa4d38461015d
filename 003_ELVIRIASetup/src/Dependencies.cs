/*
 * Tracks downloadable .apk dependencies on disk by encoding each one's channel id and version in
 * its file name, so both can be read back later. DownloadDependency builds that name and hands the
 * URI, the name and the progress callback to the file helper. GetDownloadedDependencies asks the
 * same helper for dependency files and keeps only those whose names parse back into a Dependency.
 * DependencyFromFile splits a name into pieces and DependencyFromVersion turns the pieces into the
 * record. The name format written on download must therefore match the split used when reading.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Serilog.Events;
using static ELVIRIA.Core.SharedTypes;
namespace ELVIRIA.Setup
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class Dependencies
    {
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public interface IDependencies
        {
            [CompilationArgumentCounts(new int[]{ 1, 1, 1, 1 })]
            void DownloadDependency(ApiId channelId, NuGetVersion version, Uri uri, FSharpFunc<Percentage, Unit> onProgress);
            FSharpList<Shared.Dependency> GetDownloadedDependencies();
        }

        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public partial class DependenciesService : IDependencies
        {
            /// <summary>
            /// Curried logger, applied to a level and then a message; InvokeFast below supplies
            /// both in one call.
            /// </summary>
            internal FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger;
            internal FileHelper.IFileHelper fileHelper;
            FSharpList<Shared.Dependency> IDependencies.GetDownloadedDependencies()
            {
                FSharpFunc<LogEventLevel, string>.InvokeFast(logger, LogEventLevel.Information, "Getting downloaded dependencies.");
                // A file whose name doesn't split into exactly a channel id and a version yields
                // no entry rather than an error, so other files in the dependency folder are
                // passed over.
                var dependencies = SeqModule.ToList(SeqModule.Choose<FileInfo, Shared.Dependency>(Dependencies.DependencyFromFile.Instance, fileHelper.GetDependencyFiles()));
                FSharpFunc<LogEventLevel, string>.InvokeFast(logger, LogEventLevel.Information, PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, FSharpList<Shared.Dependency>>("Downloaded Dependencies: %P()", new object[]{ dependencies }, null )));
                return dependencies;
            }
            [CompilationArgumentCounts(new int[]{ 1, 1, 1, 1 })]
            void IDependencies.DownloadDependency(ApiId channelId, NuGetVersion version, Uri uri, FSharpFunc<Percentage, Unit> onProgress)
            {
                var contentChannelId = channelId.Item;
                // Zero is reported before the download is handed off, so the first value a
                // listener receives is always zero.
                onProgress.Invoke(PercentageModule.zero);
                FSharpFunc<LogEventLevel, string>.InvokeFast(logger, LogEventLevel.Information, PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, Tuple<string, Uri>>("Downloading latest version of %P() from %P().", new object[]{ contentChannelId, uri }, null )));
                // The name is the channel id, the -_- separator, the version printed with %A, then
                // .apk. DependencyFromFile drops the extension and splits on -_- to recover both,
                // so the channel id must not itself contain -_- for the name to parse back.
                fileHelper.DownloadDependency(uri, PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, Tuple<string, NuGetVersion>>("%s%P()-_-%A%P().apk", new object[]{ contentChannelId, version }, new Type[]{ typeof(NuGetVersion)})), onProgress);
            }
        }

        [Serializable]
        internal sealed class DependencyFromFile : FSharpFunc<FileInfo, FSharpOption<Shared.Dependency>>
        {
            [DebuggerNonUserCode]
            internal DependencyFromFile()
            {
            }
            public override FSharpOption<Shared.Dependency> Invoke(FileInfo file)
            {
                // For abc-_-1.2.0.apk the extension is dropped and the split gives [abc; 1.2.0]. A
                // name with no separator gives one piece and one with two separators gives three,
                // and both return None.
                string fileName = Path.GetFileNameWithoutExtension(file.Name);
                var separators = FSharpList<string>.Cons("-_-", FSharpList<string>.Empty);
                var splittedFileName = SeqModule.ToList(fileName.Split(SeqModule.ToArray(separators), StringSplitOptions.None));
                // The nested tail checks accept only a list of exactly two elements: non-empty, at
                // least two, and nothing after the second.
                if (splittedFileName.TailOrNull != null)
                {
                    if (splittedFileName.TailOrNull.TailOrNull != null)
                    {
                        FSharpList<string> versionParts = splittedFileName.TailOrNull;
                        if (versionParts.TailOrNull.TailOrNull == null)
                        {
                            string version = versionParts.HeadOrDefault;
                            string contentChannelId = splittedFileName.HeadOrDefault;
                            // Split never yields null pieces, so OfObj gives Some here and a name
                            // of the right shape always reaches DependencyFromVersion.
                            return OptionModule.Map<string, Shared.Dependency>(new Dependencies.DependencyFromVersion(file, contentChannelId), OptionModule.OfObj<string>(version));
                        }
                    }
                }
                return null;
            }
            internal static readonly DependencyFromFile Instance = new DependencyFromFile();
        }

        [Serializable]
        internal sealed class DependencyFromVersion : FSharpFunc<string, Shared.Dependency>
        {
            public FileInfo file;
            public string contentChannelId;
            [DebuggerNonUserCode]
            internal DependencyFromVersion(FileInfo file, string contentChannelId)
            {
                this.file = file;
                this.contentChannelId = contentChannelId;
            }
            public override Shared.Dependency Invoke(string versionText)
            {
                ApiId channelId = ApiId.NewApiId(contentChannelId);
                // The NuGetVersion string constructor throws on text it cannot parse, so a file
                // such as abc-_-notaversion.apk makes the listing throw rather than be skipped.
                NuGetVersion version = new NuGetVersion(versionText);
                return new Shared.Dependency(channelId, FilePath.NewFilePath(file.FullName), version);
            }
        }
    }
}
