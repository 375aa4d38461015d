/*
 * Finds locally stored self-update packages whose file names are version numbers.
 * GetNewVersionFilePath lists update files with the configured extension. It keeps those whose
 * name, without extension, parses through NewerUpdateFile as a NuGet version greater than the
 * running one. It orders them newest first with ByVersionDescending and returns the first one's
 * path through ToFilePath, or None when none qualify. LocalFileDetails pairs a parsed version with
 * its path. LocalConfiguration holds the update file extension and channel id; both records have
 * structural equality and hashing, and LocalConfiguration is also ordered. GetLastNamePart pulls
 * the trailing piece out of a URI's last segment.
 */
using FSharpPlus.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static ELVIRIA.Core.SharedTypes;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
namespace ELVIRIA.Setup
{

    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class SelfUpdate
    {
        /// <summary>
        /// Takes the final path segment, unescapes it and keeps the trimmed text after the last " -
        /// ". For example, .../My%20App%20-%201.2.3.apk becomes My App - 1.2.3.apk and then
        /// 1.2.3.apk. A segment without " - " comes back whole, trimmed, and the Unit argument
        /// carries no data.
        /// </summary>
        internal static string GetLastNamePart(Uri uri, Unit unitVar0)
        {
            var segments = uri.Segments;
            string lastSegment = Uri.UnescapeDataString(segments[segments.Length - 1]);
            string[] nameParts = lastSegment.Split(" - ", StringSplitOptions.None);
            return nameParts[nameParts.Length - 1].Trim();
        }


        /// <summary>
        /// Pairs a parsed update version with the file it came from. NoComparison gives it equality
        /// and hashing but no ordering, which is why sorting goes through ByVersionDescending
        /// instead.
        /// </summary>
        [Serializable]
        [NoComparison]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class LocalFileDetails : IEquatable<LocalFileDetails>, System.Collections.IStructuralEquatable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal NuGetVersion version;
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public NuGetVersion Version => version;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal FilePath filePath;
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public FilePath FilePath => filePath;
            public LocalFileDetails(NuGetVersion version, FilePath filePath)
            {
                this.version = version;
                this.filePath = filePath;
            }
            public override string ToString()
            {
                return PrintFormatToString(new PrintfFormat<FSharpFunc<LocalFileDetails, string>, Unit, string, string, LocalFileDetails>("%+A")).Invoke(this);
            }
            /// <summary>
            /// Mixes in the file path hash and then the version hash; each step adds a fixed
            /// constant, the field hash and shifted copies of the running value. Equal records hash
            /// alike because Equals checks the same two fields.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    int hash = 0;
                    hash = -1640531527 + (filePath.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                    hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, version) + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                return 0;
            }
            public sealed override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            /// <summary>
            /// Version is compared first and the path only when the versions match; an object of
            /// another type gives false, not an exception.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (!(obj is LocalFileDetails))
                    {
                        return false;
                    }
                    LocalFileDetails localFileDetails = (LocalFileDetails)obj;
                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, version, localFileDetails.version))
                    {
                        return filePath.Equals(localFileDetails.filePath, comp);
                    }
                    return false;
                }
                return obj == null;
            }
            public bool Equals(LocalFileDetails localFile)
            {
                if (this != null)
                {
                    if (localFile == null)
                    {
                        return false;
                    }
                    if (!LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(version, localFile.version))
                    {
                        return false;
                    }
                    return filePath.Equals(localFile.filePath);
                }
                return localFile == null;
            }
            /// <summary>
            /// A null or non-LocalFileDetails argument returns false; anything else is handled by
            /// the typed overload.
            /// </summary>
            public sealed override bool Equals(object obj)
            {
                LocalFileDetails localFile = obj as LocalFileDetails;
                if (localFile != null)
                {
                    return Equals(localFile);
                }
                return false;
            }
        }

        /// <summary>
        /// Holds the extension that marks update files and the channel id, with equality, hashing
        /// and ordering over both fields.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.RecordType)]
        public sealed class LocalConfiguration : IEquatable<LocalConfiguration>, System.Collections.IStructuralEquatable, IComparable<LocalConfiguration>, IComparable, System.Collections.IStructuralComparable
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal string updateFileExtension;
            [CompilationMapping(SourceConstructFlags.Field, 0)]
            public string UpdateFileExtension => updateFileExtension;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal ApiId channelId;
            [CompilationMapping(SourceConstructFlags.Field, 1)]
            public ApiId ChannelId => channelId;
            public LocalConfiguration(string updateFileExtension, ApiId channelId)
            {
                this.updateFileExtension = updateFileExtension;
                this.channelId = channelId;
            }
            public override string ToString()
            {
                return PrintFormatToString(new PrintfFormat<FSharpFunc<LocalConfiguration, string>, Unit, string, string, LocalConfiguration>("%+A")).Invoke(this);
            }
            /// <summary>
            /// Orders by extension using ordinal, culture-independent comparison and looks at the
            /// channel id only on a tie. So (".apk", b) sorts before (".zip", a) whatever the ids,
            /// and a null argument sorts below any instance.
            /// </summary>
            public int CompareTo(LocalConfiguration obj)
            {
                if (this != null)
                {
                    if (obj == null)
                    {
                        return 1;
                    }
                    int num = string.CompareOrdinal(updateFileExtension, obj.updateFileExtension);
                    if (num < 0)
                    {
                        return num;
                    }
                    if (num > 0)
                    {
                        return num;
                    }
                    return channelId.CompareTo(obj.channelId, LanguagePrimitives.GenericComparer);
                }
                if (obj != null)
                {
                    return -1;
                }
                return 0;
            }
            /// <summary>
            /// The cast throws InvalidCastException for an argument of another type, while null
            /// passes the cast and compares as smaller.
            /// </summary>
            public int CompareTo(object obj)
            {
                return CompareTo((LocalConfiguration)obj);
            }
            /// <summary>
            /// Same order as the typed CompareTo, except that the supplied comparer is used for the
            /// channel id while the extension stays ordinal.
            /// </summary>
            public int CompareTo(object obj, System.Collections.IComparer comp)
            {
                LocalConfiguration other = (LocalConfiguration)obj;
                if (this != null)
                {
                    if (other != null)
                    {
                        int num = string.CompareOrdinal(updateFileExtension, other.updateFileExtension);
                        if (num < 0)
                        {
                            return num;
                        }
                        if (num > 0)
                        {
                            return num;
                        }
                        return channelId.CompareTo(other.channelId, comp);
                    }
                    return 1;
                }
                if (other != null)
                {
                    return -1;
                }
                return 0;
            }
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    int hash = 0;
                    hash = -1640531527 + (channelId.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                    // A null extension contributes zero to the hash instead of throwing.
                    hash = -1640531527 + ((updateFileExtension != null ? updateFileExtension.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
                    return hash;
                }
                return 0;
            }
            public sealed override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    LocalConfiguration other = obj as LocalConfiguration;
                    if (other != null)
                    {
                        // string.Equals here is ordinal, the same kind of string comparison
                        // CompareTo uses for this field.
                        if (!string.Equals(updateFileExtension, other.updateFileExtension))
                        {
                            return false;
                        }
                        return channelId.Equals(other.channelId, comp);
                    }
                    return false;
                }
                return obj == null;
            }
            public bool Equals(LocalConfiguration obj)
            {
                if (this != null)
                {
                    if (obj == null)
                    {
                        return false;
                    }
                    if (!string.Equals(updateFileExtension, obj.updateFileExtension))
                    {
                        return false;
                    }
                    return channelId.Equals(obj.channelId);
                }
                return obj == null;
            }
            public sealed override bool Equals(object obj)
            {
                LocalConfiguration localConfiguration = obj as LocalConfiguration;
                if (localConfiguration != null)
                {
                    return Equals(localConfiguration);
                }
                return false;
            }
        }

        /// <summary>
        /// Contract for finding, downloading and applying self-updates; GetNewVersionFilePath and
        /// IsUpdatePending take the running version to compare against.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public interface ISelfUpdate
        {
            FSharpOption<FilePath> GetNewVersionFilePath(NuGetVersion currentVersion);
            [CompilationArgumentCounts(new int[]{ 1, 1 })]
            void DownloadUpdate(Uri uri, FSharpFunc<Percentage, Unit> onProgress);
            bool IsUpdatePending(NuGetVersion currentVersion);
            void Update(FilePath filePath);
        }

        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public partial class SelfUpdateService : ISelfUpdate
        {
            /// <summary>
            /// These four collaborators are supplied from outside: an update action taking a file
            /// path, a level-then-message logger, file access and an Adb handle. Of them,
            /// GetNewVersionFilePath uses only the file helper.
            /// </summary>
            internal FSharpFunc<FilePath, Unit> updateApp;
            internal FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger;
            internal FileHelper.IFileHelper fileHelper;
            internal Adb.IAdb adb;
            public FSharpOption<FilePath> GetNewVersionFilePath(NuGetVersion currentVersion)
            {
                // Choose drops every file whose name doesn't parse as a version or isn't strictly
                // newer than currentVersion, so a file equal to the running version is not an
                // update.
                IEnumerable<LocalFileDetails> newerFiles = SeqModule.Choose<FileInfo, LocalFileDetails>(new SelfUpdate.NewerUpdateFile(currentVersion), fileHelper.GetUpdateFiles(LocalConfiguration.updateFileExtension));
                if (newerFiles == null)
                {
                    throw new ArgumentNullException("source");
                }
                // SortWith is a stable sort, so files with the same version keep the order the
                // helper listed them in and the first listed wins.
                IEnumerable<LocalFileDetails> source = SeqModule.SortWith(SelfUpdate.ByVersionDescending.Instance, newerFiles);
                // With current 1.0.0 and files 0.9.0.apk, 1.1.0.apk, 2.0.0-beta.apk and notes.apk,
                // the first and last are dropped. 2.0.0-beta then sorts ahead of 1.1.0 and its
                // path is returned. With no newer file, TryHead yields None.
                return OptionModule.Map(SelfUpdate.ToFilePath.Instance, SeqModule.TryHead(source));
            }
        }

        /// <summary>
        /// Captures the running version and, for each file, returns details only when its name is a
        /// version newer than that one.
        /// </summary>
        [Serializable]
        internal sealed class NewerUpdateFile : FSharpFunc<FileInfo, FSharpOption<LocalFileDetails>>
        {
            public NuGetVersion currentVersion;
            [DebuggerNonUserCode]
            internal NewerUpdateFile(NuGetVersion currentVersion)
            {
                this.currentVersion = currentVersion;
            }
            public override FSharpOption<LocalFileDetails> Invoke(FileInfo file)
            {
                string fileName = Path.GetFileNameWithoutExtension(file.Name);
                // The parser is applied in two steps: the placeholder tuple yields the
                // TryParse-based closure, and that closure then parses the file name, giving None
                // for a name like notes.
                FSharpOption<NuGetVersion> parsedVersion = FSharpFunc<Tuple<TryParse, NuGetVersion>, string>.InvokeFast<FSharpOption<NuGetVersion>>(SelfUpdate.NuGetVersionParser.Instance, new Tuple<TryParse, NuGetVersion>(null, null), fileName);
                if (parsedVersion != null)
                {
                    // The comparison follows NuGet version ordering, where a prerelease sits below
                    // its release: 2.0.0-beta is less than 2.0.0 but greater than 1.9.9.
                    if (LanguagePrimitives.HashCompare.GenericGreaterThanIntrinsic(parsedVersion.Value, currentVersion))
                    {
                        return FSharpOption<LocalFileDetails>.Some(new LocalFileDetails(parsedVersion.Value, FilePath.NewFilePath(file.FullName)));
                    }
                }
                return null;
            }
        }

        [Serializable]
        internal sealed class ByVersionDescending : OptimizedClosures.FSharpFunc<LocalFileDetails, LocalFileDetails, int>
        {
            [DebuggerNonUserCode]
            internal ByVersionDescending()
            {
            }
            /// <summary>
            /// Passing b before a reverses the usual ascending result, so the highest version comes
            /// first.
            /// </summary>
            public override int Invoke(LocalFileDetails a, LocalFileDetails b)
            {
                return LanguagePrimitives.HashCompare.GenericComparisonIntrinsic(b.version, a.version);
            }
            internal static readonly ByVersionDescending Instance = new ByVersionDescending();
        }

        [Serializable]
        internal sealed class ToFilePath : FSharpFunc<LocalFileDetails, FilePath>
        {
            [DebuggerNonUserCode]
            internal ToFilePath()
            {
            }
            /// <summary>
            /// Only the path is kept; the version served its purpose once the newest file was
            /// chosen.
            /// </summary>
            public override FilePath Invoke(LocalFileDetails localFile)
            {
                return localFile.filePath;
            }
            internal static readonly ToFilePath Instance = new ToFilePath();
        }

        [Serializable]
        internal sealed class TryParseNuGetVersion : FSharpFunc<string, FSharpOption<NuGetVersion>>
        {
            [DebuggerNonUserCode]
            internal TryParseNuGetVersion()
            {
            }
            /// <summary>
            /// Wraps NuGetVersion.TryParse as an option, giving Some for text such as 1.2.3 or
            /// 1.2.3-beta and None when parsing fails.
            /// </summary>
            public override FSharpOption<NuGetVersion> Invoke(string x)
            {
                NuGetVersion result = null;
                if (NuGetVersion.TryParse(x, out result))
                {
                    return FSharpOption<NuGetVersion>.Some(result);
                }
                return null;
            }
            internal static readonly TryParseNuGetVersion Instance = new TryParseNuGetVersion();
        }

        [Serializable]
        internal sealed class NuGetVersionParser : FSharpFunc<Tuple<TryParse, NuGetVersion>, FSharpFunc<string, FSharpOption<NuGetVersion>>>
        {
            [DebuggerNonUserCode]
            internal NuGetVersionParser()
            {
            }
            /// <summary>
            /// Ignores the tuple argument and returns the shared TryParseNuGetVersion closure, so
            /// the null contents of the tuple passed by NewerUpdateFile have no effect.
            /// </summary>
            public override FSharpFunc<string, FSharpOption<NuGetVersion>> Invoke(Tuple<TryParse, NuGetVersion> tupledArg)
            {
                return SelfUpdate.TryParseNuGetVersion.Instance;
            }
            internal static readonly NuGetVersionParser Instance = new NuGetVersionParser();
        }
    }
}
