/*
 * Defines the single-value wrappers that the core and setup share, and a three-state operation
 * union. Each wrapper derives from SingleCaseUnion, which keeps one value and routes equality,
 * ordering, hashing and printing through the F# generic primitives on that value. Two wrappers of
 * one type with equal values therefore behave as the same key. Class, action and package names are
 * built through qualify, which keeps only the literal's last label when a qualifier is given.
 * Operation has one case class per state, each told apart by Tag.
 */
using System;
using System.Collections;
using System.IO;
using Ionic.Zip;
using Microsoft.FSharp.Core;

namespace ELVIRIA.Core
{
    /// <summary>
    /// The single-case unions shared by the core library and the setup program. Each wraps one
    /// value and compares, hashes and prints by it, as F# unions do.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class SharedTypes
    {
        /// <summary>
        /// The common shape of a single-case union: its one field, read as Item, with structural
        /// equality, ordering and hashing on that field.
        /// </summary>
        [Serializable]
        public abstract class SingleCaseUnion<TSelf, T> : IEquatable<TSelf>, IStructuralEquatable, IComparable<TSelf>, IComparable, IStructuralComparable
            where TSelf : SingleCaseUnion<TSelf, T>
        {
            /// <summary>
            /// The wrapped value is set once by the constructor. It is internal so that comparisons
            /// can read other.item directly.
            /// </summary>
            internal readonly T item;

            protected SingleCaseUnion(T item)
            {
                this.item = item;
            }

            public T Item => item;

            /// <summary>
            /// Always 0, because there is only one case; this matches the tag F# gives a union's
            /// first case.
            /// </summary>
            public int Tag => 0;

            /// <summary>
            /// Prints the runtime type name and the value in F#'s %A form, so a FilePath of a.txt
            /// prints as FilePath "a.txt", with the quotes.
            /// </summary>
            public override string ToString() =>
                GetType().Name + " " + ExtraTopLevelOperators.PrintFormatToString(
                    new PrintfFormat<FSharpFunc<T, string>, Unit, string, string, T>("%A")).Invoke(item);

            /// <summary>
            /// A null other gives 1. Otherwise the items are compared with F# generic comparison,
            /// so strings compare ordinally and doubles compare numerically.
            /// </summary>
            public int CompareTo(TSelf obj) =>
                obj == null ? 1 : LanguagePrimitives.HashCompare.GenericComparisonIntrinsic(item, obj.item);

            /// <summary>
            /// The cast is unchecked, so an object of another type throws InvalidCastException
            /// instead of giving a result.
            /// </summary>
            public int CompareTo(object obj) => CompareTo((TSelf)obj);

            /// <summary>
            /// Null gives 1 here too. A non-null object of another type throws on the cast.
            /// </summary>
            public int CompareTo(object obj, IComparer comp) =>
                obj == null ? 1 : LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, item, ((TSelf)obj).item);

            /// <summary>
            /// Hashes only the item, so wrappers with equal items hash alike.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp) =>
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, item);

            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

            /// <summary>
            /// Only a TSelf can be equal. A FilePath and a DirectoryPath holding the same path are
            /// not equal.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp) =>
                obj is TSelf other && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, item, other.item);

            /// <summary>
            /// Uses ER equality, under which a NaN item equals itself. A null argument is never
            /// equal.
            /// </summary>
            public bool Equals(TSelf obj) =>
                obj != null && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(item, obj.item);

            public override bool Equals(object obj) => obj is TSelf other && Equals(other);
        }

        /// <summary>
        /// A qualified name is its qualifier, a dot and the literal's last label; with no qualifier
        /// it is the literal itself.
        /// </summary>
        internal static string qualify(string literal, FSharpOption<string> qualifier) =>
            qualifier == null ? literal : $"{qualifier.Value}.{literal.Substring(literal.LastIndexOf('.') + 1)}";

        /// <summary>
        /// The value is on a 0 to 100 scale, not 0 to 1: FileHelper's Download reports 100.0 *
        /// received / length.
        /// </summary>
        [Serializable]
        public sealed class Percentage : SingleCaseUnion<Percentage, double>
        {
            internal Percentage(double item) : base(item) { }
            public static Percentage NewPercentage(double item) => new Percentage(item);
        }

        [CompilationMapping(SourceConstructFlags.Module)]
        public static class PercentageModule
        {
            /// <summary>
            /// A single instance, created when the module type is first used.
            /// </summary>
            public static Percentage zero { get; } = Percentage.NewPercentage(0.0);
        }

        [Serializable]
        public sealed class FilePath : SingleCaseUnion<FilePath, string>
        {
            internal FilePath(string item) : base(item) { }
            public static FilePath NewFilePath(string item) => new FilePath(item);
        }

        [Serializable]
        public sealed class DirectoryPath : SingleCaseUnion<DirectoryPath, string>
        {
            internal DirectoryPath(string item) : base(item) { }
            public static DirectoryPath NewDirectoryPath(string item) => new DirectoryPath(item);
        }

        /// <summary>
        /// Holds JSON text as an unparsed string; nothing here checks that it is valid JSON.
        /// </summary>
        [Serializable]
        public sealed class JSON : SingleCaseUnion<JSON, string>
        {
            internal JSON(string item) : base(item) { }
            public static JSON NewJSON(string item) => new JSON(item);

            /// <summary>The text of an archive entry, read as JSON.</summary>
            public static JSON FromFile(ZipEntry entry)
            {
                // Reads the whole entry into memory, with StreamReader's default UTF-8 and
                // byte-order-mark detection. Disposing the reader on return also closes the entry
                // stream.
                using var reader = new StreamReader(entry.OpenReader());
                return NewJSON(reader.ReadToEnd());
            }
        }

        [Serializable]
        public sealed class Sha512 : SingleCaseUnion<Sha512, string>
        {
            internal Sha512(string item) : base(item) { }
            public static Sha512 NewSha512(string item) => new Sha512(item);
        }

        [Serializable]
        public sealed class VersionName : SingleCaseUnion<VersionName, string>
        {
            internal VersionName(string item) : base(item) { }
            public static VersionName NewVersionName(string item) => new VersionName(item);
        }

        [Serializable]
        public sealed class PackageName : SingleCaseUnion<PackageName, string>
        {
            internal PackageName(string item) : base(item) { }
            public static PackageName NewPackageName(string item) => new PackageName(item);

            /// <summary>A host qualifies a package as its labels in reverse order.</summary>
            public PackageName(string literal, FSharpOption<string> host)
                : base(qualify(literal, host == null ? null : FSharpOption<string>.Some(string.Join(".", ReverseLabels(host.Value)))))
            {
            }

            /// <summary>
            /// Splits on every dot and reverses the array in place, so "x.y.z" gives z, y, x. The
            /// constructor joins these into "z.y.x", and qualify then turns the literal "a.b.Main"
            /// into "z.y.x.Main".
            /// </summary>
            private static string[] ReverseLabels(string host)
            {
                var labels = host.Split('.');
                Array.Reverse(labels);
                return labels;
            }
        }

        /// <summary>
        /// Has no unqualified factory, so every value goes through qualify. With package "p.q" and
        /// literal "Main" the Item is "p.q.Main"; with no package it is the literal unchanged.
        /// </summary>
        [Serializable]
        public sealed class ClassName : SingleCaseUnion<ClassName, string>
        {
            public ClassName(string literal, FSharpOption<PackageName> package)
                : base(qualify(literal, package == null ? null : FSharpOption<string>.Some(package.Value.Item)))
            {
            }
        }

        /// <summary>
        /// Qualified in the same way as ClassName.
        /// </summary>
        [Serializable]
        public sealed class ActionName : SingleCaseUnion<ActionName, string>
        {
            public ActionName(string literal, FSharpOption<PackageName> package)
                : base(qualify(literal, package == null ? null : FSharpOption<string>.Some(package.Value.Item)))
            {
            }
        }

        /// <summary>
        /// A content channel id. Built with the package that consumes the channel; the id itself
        /// is the Item and must match the portal exactly.
        /// </summary>
        [Serializable]
        public sealed class ApiId : SingleCaseUnion<ApiId, string>
        {
            internal ApiId(string item) : base(item) { }
            public static ApiId NewApiId(string item) => new ApiId(item);
            /// <summary>
            /// The package argument does not enter the value; the Item is the id alone.
            /// </summary>
            public ApiId(PackageName package, string id) : base(id) { }
        }

        /// <summary>An operation that reports progress, then ends in success or failure.</summary>
        [Serializable]
        public abstract class Operation<TProgress, TResult, TError>
        {
            /// <summary>
            /// The tag numbers follow the order of the cases, as an F# union's tags do; the Is
            /// properties compare Tag against them.
            /// </summary>
            public static class Tags
            {
                public const int InProgress = 0;
                public const int Succeeded = 1;
                public const int Failed = 2;
            }

            public abstract int Tag { get; }
            public bool IsInProgress => Tag == Tags.InProgress;
            public bool IsSucceeded => Tag == Tags.Succeeded;
            public bool IsFailed => Tag == Tags.Failed;

            public static Operation<TProgress, TResult, TError> NewInProgress(TProgress item) => new InProgress(item);
            public static Operation<TProgress, TResult, TError> NewSucceeded(TResult item) => new Succeeded(item);
            public static Operation<TProgress, TResult, TError> NewFailed(TError item) => new Failed(item);

            /// <summary>
            /// Each case class carries one Item of its own type. Read it after casting to the case
            /// that Tag names.
            /// </summary>
            public sealed class InProgress : Operation<TProgress, TResult, TError>
            {
                internal InProgress(TProgress item) { Item = item; }
                public TProgress Item { get; }
                public override int Tag => Tags.InProgress;
            }

            public sealed class Succeeded : Operation<TProgress, TResult, TError>
            {
                internal Succeeded(TResult item) { Item = item; }
                public TResult Item { get; }
                public override int Tag => Tags.Succeeded;
            }

            public sealed class Failed : Operation<TProgress, TResult, TError>
            {
                internal Failed(TError item) { Item = item; }
                public TError Item { get; }
                public override int Tag => Tags.Failed;
            }
        }
    }
}
