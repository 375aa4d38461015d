/*
 * Defines the values the setup program passes around. Five single-case wrappers give adb names,
 * serials, permissions, refresh tokens and device titles their own types. ComponentName reads and
 * prints Android component names. Backend, headset family, ABI, adb status, setup error and setup
 * step are each a closed set of cases: a class with integer Tags and shared static instances for
 * the cases without data, plus nested subclasses built by NewX factories for the cases that carry
 * data. SetupModel.FromString, Abi.parse and DeviceStatus.fromString turn adb text into these
 * values, and each type's ToString turns it back into text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    /// <summary>
    /// The types of the setup program: headsets as adb names them, their status, setup models,
    /// steps and errors.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class Shared
    {
        /// <summary>
        /// Each of the five wrappers below gives a string its own type, so an adb name cannot be
        /// passed where a serial is wanted. Their constructors are internal, so code outside this
        /// assembly builds them through the NewX factory.
        /// </summary>
        [Serializable]
        public sealed class AdbName : SingleCaseUnion<AdbName, string>
        {
            internal AdbName(string item) : base(item) { }
            public static AdbName NewAdbName(string item) => new AdbName(item);
        }

        [Serializable]
        public sealed class Serial : SingleCaseUnion<Serial, string>
        {
            internal Serial(string item) : base(item) { }
            public static Serial NewSerial(string item) => new Serial(item);
        }

        [Serializable]
        public sealed class Permission : SingleCaseUnion<Permission, string>
        {
            internal Permission(string item) : base(item) { }
            public static Permission NewPermission(string item) => new Permission(item);
        }

        [Serializable]
        public sealed class RefreshToken : SingleCaseUnion<RefreshToken, string>
        {
            internal RefreshToken(string item) : base(item) { }
            public static RefreshToken NewRefreshToken(string item) => new RefreshToken(item);
        }

        [Serializable]
        public sealed class DeviceTitle : SingleCaseUnion<DeviceTitle, string>
        {
            internal DeviceTitle(string item) : base(item) { }
            public static DeviceTitle NewDeviceTitle(string item) => new DeviceTitle(item);
        }

        /// <summary>An Android component: a package and a class in it.</summary>
        [Serializable]
        public sealed class ComponentName : IEquatable<ComponentName>, IStructuralEquatable
        {
            /// <summary>
            /// Internal, so other assemblies build a component through NewComponentName or by
            /// parsing text with Create.
            /// </summary>
            internal ComponentName(PackageName item1, ClassName item2)
            {
                Item1 = item1;
                Item2 = item2;
            }

            public PackageName Item1 { get; }
            public ClassName Item2 { get; }

            public static ComponentName NewComponentName(PackageName item1, ClassName item2) => new ComponentName(item1, item2);

            /// <summary>
            /// Reads "package/class" as dumpsys prints it; a class written ".Name" is relative to
            /// the package.
            /// </summary>
            public static ComponentName Create(string componentName)
            {
                // The text is trimmed first, so a trailing newline from dumpsys does no harm. Text
                // with no slash, or with two or more slashes, does not give exactly two parts and
                // throws FormatException.
                var parts = componentName.Trim().Split('/');
                if (parts.Length != 2)
                    throw new FormatException($"Not a component name: '{componentName}'.");
                var package = PackageName.NewPackageName(parts[0]);
                // A short class gets its package put in front.
                // "example.portal.client/.AdminReceiver" gives the class
                // "example.portal.client.AdminReceiver", while a full class such as
                // "com.other/com.other.Main" is kept as written, so both forms compare equal once
                // parsed.
                var className = parts[1].StartsWith(".") ? parts[0] + parts[1] : parts[1];
                return new ComponentName(package, new ClassName(className, null));
            }

            /// <summary>Prints "package/class", the form adb commands take.</summary>
            public override string ToString() => $"{Item1.Item}/{Item2.Item}";

            /// <summary>
            /// Two components are equal only when both the package and the class match; the hash
            /// codes below combine the same two parts, so equal components hash alike.
            /// </summary>
            public bool Equals(ComponentName obj) => obj != null && Item1.Equals(obj.Item1) && Item2.Equals(obj.Item2);

            public bool Equals(object obj, IEqualityComparer comp) =>
                obj is ComponentName other && Item1.Equals(other.Item1, comp) && Item2.Equals(other.Item2, comp);

            public override bool Equals(object obj) => Equals(obj as ComponentName);

            public int GetHashCode(IEqualityComparer comp) => HashCode.Combine(Item1.GetHashCode(comp), Item2.GetHashCode(comp));

            /// <summary>
            /// Uses the generic comparer, so the plain hash agrees with the structural one that F#
            /// collections use.
            /// </summary>
            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>A headset that adb lists, with what adb devices -l says of it.</summary>
        public sealed record ConnectedDevice(AdbName AdbName, string DeviceDetails, DeviceStatus.Status Status);

        /// <summary>The backend that the headset's client talks to.</summary>
        [Serializable]
        public sealed class BackendEnvironment
        {
            /// <summary>
            /// The tag values are the cases' identities: Tag, IsProduction and IsStaging all
            /// compare against these numbers.
            /// </summary>
            public static class Tags
            {
                public const int Production = 0;
                public const int Staging = 1;
            }

            /// <summary>
            /// The constructor is private, so Production and Staging are the only instances, and a
            /// reference test and a Tag test give the same answer.
            /// </summary>
            private BackendEnvironment(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }
            public static BackendEnvironment Production { get; } = new BackendEnvironment(Tags.Production);
            public static BackendEnvironment Staging { get; } = new BackendEnvironment(Tags.Staging);
            public bool IsProduction => Tag == Tags.Production;
            public bool IsStaging => Tag == Tags.Staging;
            /// <summary>
            /// Prints "Staging" for every tag other than Production; only these two instances
            /// exist.
            /// </summary>
            public override string ToString() => IsProduction ? "Production" : "Staging";
        }

        /// <summary>The headset families that setup treats apart; Other is every other headset.</summary>
        [Serializable]
        public sealed class SetupModel : IEquatable<SetupModel>, IStructuralEquatable
        {
            public static class Tags
            {
                public const int Quest = 0;
                public const int ViveFocus3 = 1;
                public const int ViveXrElite = 2;
                public const int ViveFlow = 3;
                public const int MagicLeap = 4;
                public const int Other = 5;
            }

            /// <summary>
            /// Indexed by Tag, so the order here must match the numbers in Tags or ToString prints
            /// the wrong family.
            /// </summary>
            private static readonly string[] names = { "Quest", "ViveFocus3", "ViveXrElite", "ViveFlow", "MagicLeap", "Other" };

            private SetupModel(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }
            public static SetupModel Quest { get; } = new SetupModel(Tags.Quest);
            public static SetupModel ViveFocus3 { get; } = new SetupModel(Tags.ViveFocus3);
            public static SetupModel ViveXrElite { get; } = new SetupModel(Tags.ViveXrElite);
            public static SetupModel ViveFlow { get; } = new SetupModel(Tags.ViveFlow);
            public static SetupModel MagicLeap { get; } = new SetupModel(Tags.MagicLeap);
            public static SetupModel Other { get; } = new SetupModel(Tags.Other);

            /// <summary>Maps the model name a headset reports to its family.</summary>
            public static SetupModel FromString(string model)
            {
                // Runs of spaces, underscores and dashes become one space before the match, and
                // null becomes empty text and so falls through to Other. "Oculus_Quest" gives
                // "oculus quest" and matches Quest; "VIVE-Focus  3" gives "vive focus 3".
                var name = Regex.Replace(model ?? "", "[\\s_-]+", " ").Trim().ToLowerInvariant();
                // The first match wins. A name must hold the whole phrase, so "VIVE Focus" without
                // the 3 gives Other, and "VIVE XR Series" gives ViveXrElite through "vive xr".
                if (name.Contains("quest")) return Quest;
                if (name.Contains("vive focus 3")) return ViveFocus3;
                if (name.Contains("vive xr")) return ViveXrElite;
                if (name.Contains("vive flow")) return ViveFlow;
                if (name.Contains("magic leap")) return MagicLeap;
                return Other;
            }

            public override string ToString() => names[Tag];
            /// <summary>
            /// Equality and hashing use only Tag, and the comparer argument is ignored.
            /// </summary>
            public bool Equals(SetupModel obj) => obj != null && Tag == obj.Tag;
            public bool Equals(object obj, IEqualityComparer comp) => Equals(obj as SetupModel);
            public override bool Equals(object obj) => Equals(obj as SetupModel);
            public int GetHashCode(IEqualityComparer comp) => Tag;
            public override int GetHashCode() => Tag;
        }

        public static partial class Abi
        {
            /// <summary>An Android ABI; the cases carry no fields, so the tag is the value.</summary>
            [Serializable]
            public sealed partial class AbiType
            {
                /// <summary>
                /// The numbering here sets each ABI's identity. The Android spelling lives only in
                /// the names dictionary below.
                /// </summary>
                public static class Tags
                {
                    public const int Arm64V8a = 0;
                    public const int ArmeabiV7a = 1;
                    public const int X86_64 = 2;
                    public const int X86 = 3;
                }

                /// <summary>
                /// Internal, so the names lookup in Abi can match cases by tag without going
                /// through the Tag property.
                /// </summary>
                internal readonly int _tag;

                private AbiType(int tag)
                {
                    _tag = tag;
                }

                public int Tag => _tag;
                public static AbiType Arm64V8a { get; } = new AbiType(Tags.Arm64V8a);
                public static AbiType ArmeabiV7a { get; } = new AbiType(Tags.ArmeabiV7a);
                public static AbiType X86_64 { get; } = new AbiType(Tags.X86_64);
                public static AbiType X86 { get; } = new AbiType(Tags.X86);

                /// <summary>
                /// Finds the dictionary entry whose case has this tag and prints its key, so
                /// ArmeabiV7a prints "armeabi-v7a". All four cases are listed there, so the search
                /// always finds one.
                /// </summary>
                public override string ToString() => names.First(pair => pair.Value._tag == _tag).Key;
            }

            /// <summary>The Android names of the ABIs.</summary>
            internal static readonly IReadOnlyDictionary<string, AbiType> names = new Dictionary<string, AbiType>
            {
                ["arm64-v8a"] = AbiType.Arm64V8a,
                ["armeabi-v7a"] = AbiType.ArmeabiV7a,
                ["x86_64"] = AbiType.X86_64,
                ["x86"] = AbiType.X86,
            };

            /// <summary>
            /// The key is trimmed but matched exactly and with case: " x86_64\n" gives X86_64,
            /// while "ARM64-V8A" or "mips" throws ArgumentException. The same instances are
            /// returned each time, so callers can compare them by reference.
            /// </summary>
            public static AbiType parse(string abi) =>
                names.TryGetValue(abi.Trim(), out var abiType)
                    ? abiType
                    : throw new ArgumentException($"Unknown ABI: '{abi}'.", nameof(abi));
        }

        /// <summary>
        /// Holds the status cases and their parser.
        /// </summary>
        public static class DeviceStatus
        {
            /// <summary>
            /// The state adb reports. Only a ready headset carries its details: its owner app,
            /// serial, manufacturer, ABIs, free and total space of /data, and firmware version.
            /// </summary>
            [Serializable]
            public abstract class Status
            {
                /// <summary>
                /// Ready is 0. IsReady and every case's Tag compare against these numbers.
                /// </summary>
                public static class Tags
                {
                    public const int Ready = 0;
                    public const int Unauthorized = 1;
                    public const int Offline = 2;
                    public const int Unknown = 3;
                }

                /// <summary>
                /// Each case reports its own tag: Ready and Unknown return a fixed value, and the
                /// private Case returns the tag it was built with.
                /// </summary>
                public abstract int Tag { get; }
                /// <summary>
                /// Unauthorized and Offline are single shared instances, so a check with
                /// Assert.Same or a reference test works for them.
                /// </summary>
                public static Status Unauthorized { get; } = new Case(Tags.Unauthorized);
                public static Status Offline { get; } = new Case(Tags.Offline);
                /// <summary>
                /// Keeps the raw state word adb printed, for any state this code does not know.
                /// </summary>
                public static Status NewUnknown(string item) => new Unknown(item);
                public bool IsReady => Tag == Tags.Ready;

                /// <summary>
                /// Private, so the two dataless statuses above are the only instances of this
                /// class.
                /// </summary>
                private sealed class Case : Status
                {
                    private readonly int tag;
                    internal Case(int tag) { this.tag = tag; }
                    public override int Tag => tag;
                }

                public sealed class Ready : Status
                {
                    /// <summary>
                    /// System.Tuple holds at most seven items directly, so the eighth, the firmware
                    /// version, is nested in Rest as a one-item tuple.
                    /// </summary>
                    internal Ready(Tuple<FSharpOption<PackageName>, Serial, string, Abi.AbiType, Abi.AbiType[], FSharpOption<long>, FSharpOption<long>, Tuple<FSharpOption<string>>> details)
                    {
                        (OwnerPackage, Serial, Manufacturer, Abi, SupportedAbis, AvailableSpace, TotalSpace) =
                            (details.Item1, details.Item2, details.Item3, details.Item4, details.Item5, details.Item6, details.Item7);
                        // Read from Rest because a Tuple does not have an Item8.
                        FirmwareVersion = details.Rest.Item1;
                    }

                    /// <summary>
                    /// For each optional detail, F# represents None as null, so callers read Value
                    /// only after checking for null.
                    /// </summary>
                    public FSharpOption<PackageName> OwnerPackage { get; }
                    public Serial Serial { get; }
                    public string Manufacturer { get; }
                    public Abi.AbiType Abi { get; }
                    public Abi.AbiType[] SupportedAbis { get; }
                    public FSharpOption<long> AvailableSpace { get; }
                    public FSharpOption<long> TotalSpace { get; }
                    public FSharpOption<string> FirmwareVersion { get; }
                    public override int Tag => Tags.Ready;
                }

                /// <summary>
                /// Carries the unrecognised state word in Item.
                /// </summary>
                public sealed class Unknown : Status
                {
                    internal Unknown(string item) { Item = item; }
                    public string Item { get; }
                    public override int Tag => Tags.Unknown;
                }
            }

            /// <summary>
            /// Reads the state word of adb devices -l. The details are read only for a headset that
            /// is ready, since reading them takes many adb calls.
            /// </summary>
            public static Status fromString(
                FSharpFunc<Unit, Tuple<FSharpOption<PackageName>, Serial, string, Abi.AbiType, Abi.AbiType[], FSharpOption<long>, FSharpOption<long>, Tuple<FSharpOption<string>>>> details,
                string status) =>
                status switch
                {
                    "device" => new Status.Ready(details.Invoke(null)),
                    "unauthorized" => Status.Unauthorized,
                    "offline" => Status.Offline,
                    _ => Status.NewUnknown(status),
                };
        }

        /// <summary>Raised when the headset goes away while a command runs.</summary>
        public class DeviceDisconnectedException : Exception
        {
            /// <summary>
            /// The message names the headset by its adb name, for example "Device Q1 disconnected."
            /// </summary>
            public DeviceDisconnectedException(string adbName) : base($"Device {adbName} disconnected.")
            {
            }
        }

        /// <summary>
        /// Wraps a SetupError so it can be thrown. The error is kept in Error for callers that
        /// branch on the case.
        /// </summary>
        public class SetupDeviceException : Exception
        {
            /// <summary>
            /// The message is the error's ToString, so it reads "Downgrade", or `LoginFailed "..."`
            /// with the reason text.
            /// </summary>
            public SetupDeviceException(SetupError error) : base(error.ToString())
            {
                Error = error;
            }

            public SetupError Error { get; }
        }

        /// <summary>Why a setup cannot go on.</summary>
        [Serializable]
        public class SetupError
        {
            /// <summary>
            /// Indexes into names below. LoginFailed takes the last number and adds its text.
            /// </summary>
            public static class Tags
            {
                public const int Downgrade = 0;
                public const int Users = 1;
                public const int Accounts = 2;
                public const int DependenciesNotFound = 3;
                public const int LoginFailed = 4;
            }

            /// <summary>
            /// Indexed by Tag, so this order must match Tags.
            /// </summary>
            private static readonly string[] names = { "Downgrade", "Users", "Accounts", "DependenciesNotFound", "LoginFailed" };

            /// <summary>
            /// Private, so only the four shared instances and the nested LoginFailed subclass can
            /// build an error.
            /// </summary>
            private SetupError(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }
            public static SetupError Downgrade { get; } = new SetupError(Tags.Downgrade);
            public static SetupError Users { get; } = new SetupError(Tags.Users);
            public static SetupError Accounts { get; } = new SetupError(Tags.Accounts);
            public static SetupError DependenciesNotFound { get; } = new SetupError(Tags.DependenciesNotFound);
            public static SetupError NewLoginFailed(string item) => new LoginFailed(item);

            /// <summary>
            /// LoginFailed overrides this to add its reason text.
            /// </summary>
            public override string ToString() => names[Tag];

            public sealed class LoginFailed : SetupError
            {
                internal LoginFailed(string item) : base(Tags.LoginFailed) { Item = item; }
                public string Item { get; }
                /// <summary>
                /// A LoginFailed made with the reason x prints as `LoginFailed "x"`.
                /// </summary>
                public override string ToString() => $"LoginFailed \"{Item}\"";
            }
        }

        /// <summary>A downloaded dependency app: its content channel, its file and its version.</summary>
        public sealed record Dependency(ApiId ChannelId, FilePath FilePath, NuGetVersion Version);

        /// <summary>One step of a setup; the three installing steps name their file.</summary>
        [Serializable]
        public class SetupStep : IEquatable<SetupStep>, IStructuralEquatable, IComparable<SetupStep>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Comparison sorts steps by these numbers first, so this numbering is also the order
            /// that sorted steps follow.
            /// </summary>
            public static class Tags
            {
                public const int DisablingSleep = 0;
                public const int DisablingGuardian = 1;
                public const int SettingEnvironment = 2;
                public const int CleaningUpDependencies = 3;
                public const int SettingDeviceOwner = 4;
                public const int ConfigureEndpoints = 5;
                public const int SettingRefreshToken = 6;
                public const int ConfigureClientSettings = 7;
                public const int EnablingSleep = 8;
                public const int EnablingGuardian = 9;
                public const int Rebooting = 10;
                public const int InstallingDependency = 11;
                public const int InstallingApplication = 12;
                public const int InstallingFile = 13;
            }

            /// <summary>
            /// Indexed by Tag, so the order must match Tags.
            /// </summary>
            private static readonly string[] names =
            {
                "DisablingSleep", "DisablingGuardian", "SettingEnvironment", "CleaningUpDependencies", "SettingDeviceOwner",
                "ConfigureEndpoints", "SettingRefreshToken", "ConfigureClientSettings", "EnablingSleep", "EnablingGuardian",
                "Rebooting", "InstallingDependency", "InstallingApplication", "InstallingFile",
            };

            /// <summary>
            /// Private, so the eleven shared instances and the three nested installing subclasses
            /// are the only steps.
            /// </summary>
            private SetupStep(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }

            /// <summary>The file of an installing step; null for the others.</summary>
            private protected virtual string File => null;

            public static SetupStep DisablingSleep { get; } = new SetupStep(Tags.DisablingSleep);
            public static SetupStep DisablingGuardian { get; } = new SetupStep(Tags.DisablingGuardian);
            public static SetupStep SettingEnvironment { get; } = new SetupStep(Tags.SettingEnvironment);
            public static SetupStep CleaningUpDependencies { get; } = new SetupStep(Tags.CleaningUpDependencies);
            public static SetupStep SettingDeviceOwner { get; } = new SetupStep(Tags.SettingDeviceOwner);
            public static SetupStep ConfigureEndpoints { get; } = new SetupStep(Tags.ConfigureEndpoints);
            public static SetupStep SettingRefreshToken { get; } = new SetupStep(Tags.SettingRefreshToken);
            public static SetupStep ConfigureClientSettings { get; } = new SetupStep(Tags.ConfigureClientSettings);
            public static SetupStep EnablingSleep { get; } = new SetupStep(Tags.EnablingSleep);
            public static SetupStep EnablingGuardian { get; } = new SetupStep(Tags.EnablingGuardian);
            public static SetupStep Rebooting { get; } = new SetupStep(Tags.Rebooting);
            /// <summary>
            /// The three installing steps are new objects each time, so they compare by tag and
            /// file, not by reference.
            /// </summary>
            public static SetupStep NewInstallingDependency(string item) => new InstallingDependency(item);
            public static SetupStep NewInstallingApplication(string item) => new InstallingApplication(item);
            public static SetupStep NewInstallingFile(string item) => new InstallingFile(item);

            public sealed class InstallingDependency : SetupStep
            {
                internal InstallingDependency(string item) : base(Tags.InstallingDependency) { Item = item; }
                public string Item { get; }
                private protected override string File => Item;
            }

            public sealed class InstallingApplication : SetupStep
            {
                internal InstallingApplication(string item) : base(Tags.InstallingApplication) { Item = item; }
                public string Item { get; }
                private protected override string File => Item;
            }

            public sealed class InstallingFile : SetupStep
            {
                internal InstallingFile(string item) : base(Tags.InstallingFile) { Item = item; }
                public string Item { get; }
                private protected override string File => Item;
            }

            /// <summary>
            /// A step without a file prints just its name; InstallingApplication made with
            /// "client.apk" prints `InstallingApplication "client.apk"`.
            /// </summary>
            public override string ToString() => File == null ? names[Tag] : $"{names[Tag]} \"{File}\"";

            /// <summary>
            /// Any step sorts after null. Different tags compare by number, so Rebooting (10) comes
            /// before InstallingDependency (11). With the same tag, files compare ordinally, and a
            /// null file sorts before any text.
            /// </summary>
            public int CompareTo(SetupStep obj) =>
                obj == null ? 1 : Tag != obj.Tag ? Tag.CompareTo(obj.Tag) : string.CompareOrdinal(File, obj.File);

            /// <summary>
            /// Casts its argument, so an object that is not a SetupStep throws
            /// InvalidCastException.
            /// </summary>
            public int CompareTo(object obj) => CompareTo((SetupStep)obj);

            public int CompareTo(object obj, IComparer comp) => CompareTo((SetupStep)obj);

            /// <summary>
            /// Two separate InstallingFile steps with the same file are equal; the hash below
            /// combines the same tag and file.
            /// </summary>
            public bool Equals(SetupStep obj) => obj != null && Tag == obj.Tag && string.Equals(File, obj.File);

            public bool Equals(object obj, IEqualityComparer comp) => Equals(obj as SetupStep);

            public override bool Equals(object obj) => Equals(obj as SetupStep);

            public int GetHashCode(IEqualityComparer comp) => HashCode.Combine(Tag, File);

            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>Where a setup stands: the weights of all its steps, and the current one.</summary>
        public sealed record SetupProgress(FSharpList<long> Weights, int CurrentIndex, SetupStep Step);

        /// <summary>
        /// The API token that a headset signs in with, as the settings of a configuration package
        /// carry it. Reading settings without it fails.
        /// </summary>
        public sealed record SetupApiTokenAuth([property: JsonRequired] string ApiTokenId, [property: JsonRequired] string ApiToken);

        /// <summary>The endpoints sent to the client; those that are None are not sent.</summary>
        public sealed record ConfiguredEndpoints(
            FSharpOption<string> GraphQLApiUrl,
            FSharpOption<string> GraphQLCurrentDeviceUrl,
            FSharpOption<string> ImageResizeUrl,
            FSharpOption<string> UserAuthenticationAuthorityUrl);

        /// <summary>None for a missing or blank text.</summary>
        public static FSharpOption<string> tryNonEmpty(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : FSharpOption<string>.Some(value.Trim());

        /// <summary>
        /// Inside Shared this name hides System.String, so code here writes string or System.String
        /// for the system type. With sanitize's pattern anchored at the start, "1.98-beta" gives
        /// "1.98", and "SQ3A.220605" gives empty text because it does not start with a digit.
        /// </summary>
        public static class String
        {
            /// <summary>
            /// The leading dotted numbers of a version text, at most four, as System.Version reads
            /// them: "62.0.0.275.353.5144" gives "62.0.0.275".
            /// </summary>
            public static string sanitize(string version) =>
                Regex.Match(version ?? "", @"^\d+(?:\.\d+){0,3}").Value;
        }
    }
}
