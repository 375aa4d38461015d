/*
 * Wraps the adb command-line executable through CliWrap to query and configure connected Android
 * devices during setup. Every device call runs "adb -s <name> <args>" synchronously, buffers
 * stdout and stderr as UTF-8, and turns stderr into a DeviceDisconnectedException when it matches
 * a known disconnect message. ExecuteDeviceCommand throws on any other stderr. ExecuteDeviceResult
 * instead returns an F# Result, which ValidateExecuteResult routes to separate output and error
 * handlers. Detail readers build on GetDeviceProp plus dumpsys and df parsing, and their results
 * feed GetConnectedDevices. Every call reads the logger and executableFileName fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Serilog.Events;
using SharedTypes = ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class Adb
    {
        /// <summary>
        /// Captures the signed integer after "result=" in am broadcast output; Broadcast accepts
        /// only -1 as success.
        /// </summary>
        internal static readonly Regex broadcastResultRegex =
            new Regex("Broadcast completed: result=(?<Code>-?[0-9]+)", RegexOptions.Compiled);
        /// <summary>
        /// Greedy .+ without Singleline stops at the line end, so on "DeviceAdminInfo{pkg/.Admin}"
        /// the group is "pkg/.Admin", running up to the last closing brace on that line.
        /// </summary>
        internal static readonly Regex ownerAppRegex =
            new Regex("DeviceAdminInfo\\{(?<ComponentName>.+)\\}", RegexOptions.Compiled);
        /// <summary>
        /// Takes the rest of the line after the first "versionName=" in dumpsys package output.
        /// </summary>
        internal static readonly Regex versionNameRegex =
            new Regex("versionName=(?<VersionName>.+)", RegexOptions.Compiled);
        internal static readonly Regex abiRegex =
            new Regex("arm[a-z0-9-]+", RegexOptions.Compiled);
        /// <summary>
        /// Captures the text inside "Result: Parcel(...)", limited to lowercase letters, digits and
        /// hyphens.
        /// </summary>
        internal static readonly Regex serviceResultRegex =
            new Regex("Result: Parcel\\((?<SystemVersion>[-a-z0-9-]+)\\)", RegexOptions.Compiled);

        /// <summary>
        /// Turns the F# option from GetPackageVersion into a plain string. None, which is null in
        /// interop, becomes an empty string, so callers can treat a missing package and a missing
        /// version line alike.
        /// </summary>
        internal static string GetPackageVersionName(AdbClient client, Shared.AdbName adbName, string package)
        {
            var versionName = client.GetPackageVersion(adbName, package);
            return versionName == null ? string.Empty : versionName.Value.Item;
        }

        /// <summary>
        /// Builds one shell step that sends a key event and then pauses. The delay uses six
        /// decimals in the invariant culture, so 0.5 becomes "sleep 0.500000" whatever decimal
        /// separator the host locale uses.
        /// </summary>
        internal static string KeyEventCommand(int keyCode, double sleepSeconds)
        {
            return $"input keyevent {keyCode} && sleep {sleepSeconds.ToString("F6", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// VersionName is None when dumpsys printed no versionName for the owner's package.
        /// </summary>
        public sealed record PackageDetails(Shared.ComponentName ComponentName, FSharpOption<SharedTypes.VersionName> VersionName);

        /// <summary>
        /// Holds the used and available columns of df for /data, in whatever unit df prints.
        /// </summary>
        public sealed record DeviceSpace(long Used, long Available);

        /// <summary>
        /// AdbClient implements these members explicitly, so they can be reached only through an
        /// IAdb reference; the internal helpers of the same name are what the class calls on
        /// itself.
        /// </summary>
        public interface IAdb
        {
            void KillServer();
            FSharpList<Shared.ConnectedDevice> GetConnectedDevices();
            string GetDeviceModel(Shared.AdbName adbName);
            string GetDeviceManufacturer(Shared.AdbName adbName);
            NuGetVersion GetViveFlowFirmwareVersion(Shared.AdbName adbName);
            NuGetVersion GetAndroidVersion(Shared.AdbName adbName);
            void SetQuestSleepEnabled(Shared.AdbName adbName, bool isEnabled);
            void SetQuestGuardianEnabled(Shared.AdbName adbName, bool isEnabled);
            bool IsInstalled(Shared.AdbName adbName, string packageName);
            void Install(Shared.AdbName adbName, SharedTypes.FilePath apk);
            void Uninstall(Shared.AdbName adbName, SharedTypes.PackageName packageName);
            void CreateDirectory(Shared.AdbName adbName, SharedTypes.DirectoryPath directoryPath);
            void StartActivity(Shared.AdbName adbName, Shared.ComponentName componentName, FSharpOption<SharedTypes.ActionName> action, IEnumerable<Tuple<string, string>> extras);
            void SetElviriaEnvironment(Shared.AdbName adbName, Shared.BackendEnvironment environment);
            void Broadcast(Shared.AdbName adbName, Shared.ComponentName componentName, SharedTypes.ActionName action, IEnumerable<Tuple<string, string>> extras);
            void StartService(Shared.AdbName adbName, Shared.ComponentName componentName);
            string CallService(Shared.AdbName adbName, Shared.ComponentName componentName, IEnumerable<string> param);
            FSharpOption<PackageDetails> GetOwnerAppPackageDetails(Shared.AdbName adbName);
            void SetDeviceOwner(Shared.AdbName adbName, Shared.SetupModel setupModel, Shared.ComponentName adminComponentName);
            void RebootDevice(Shared.AdbName adbName);
            void PushFile(Shared.AdbName adbName, SharedTypes.FilePath filePath, string deviceDestination);
            void GrantPermission(Shared.AdbName adbName, SharedTypes.PackageName packageName, Shared.Permission permission);
        }

        public partial class AdbClient : IAdb
        {
            /// <summary>
            /// Curried F# logging function, called as logger.Invoke(level).Invoke(message).
            /// </summary>
            internal FSharpFunc<LogEventLevel, FSharpFunc<object, Unit>> logger;
            /// <summary>
            /// Passed to Cli.Wrap on every command, for host-level and device-level calls alike.
            /// </summary>
            internal string executableFileName;

            /// <summary>
            /// The patterns are unanchored, so any line of stderr containing one of the four
            /// messages counts as a disconnect. These are a missing device, a closed connection,
            /// and two device_policy service failures.
            /// </summary>
            public bool IsDeviceDisconnectedError(string error)
            {
                var errorDeviceNotFoundRegex = new Regex("\\S* device '\\S*' not found");
                var errorClosedRegex = new Regex("\\S*error: closed");
                var errorUnknownServiceDevicePolicyRegex = new Regex("\\S*Can't find service: device_policy");
                var errorDumpingDevicePolicyRegex = new Regex("\\S*Error dumping service info: \\(Unknown error -32\\) device_policy");

                return errorDeviceNotFoundRegex.IsMatch(error) ||
                       errorClosedRegex.IsMatch(error) ||
                       errorUnknownServiceDevicePolicyRegex.IsMatch(error) ||
                       errorDumpingDevicePolicyRegex.IsMatch(error);
            }

            /// <summary>
            /// Host-level command with no -s selector. CliWrap's default validation stays on here,
            /// so a non-zero exit code throws instead of returning.
            /// </summary>
            internal BufferedCommandResult ExecuteCommand(string arg)
            {
                var command =
                    Cli
                        .Wrap(executableFileName)
                        .WithArguments(arg);

                return command.ExecuteBufferedAsync(Encoding.UTF8)
                    .GetAwaiter()
                    .GetResult();
            }

            /// <summary>
            /// Validation is switched off, so the exit code is ignored and success is judged only
            /// by stderr. Any non-whitespace stderr throws, even harmless warnings, which is why
            /// calls that expect stderr noise go through ExecuteDeviceResult.
            /// </summary>
            internal BufferedCommandResult ExecuteDeviceCommand(Shared.AdbName adbName, string arg)
            {
                var name = adbName.Item;
                var command =
                    Cli
                        .Wrap(executableFileName)
                        .WithArguments($"-s {name} {arg}")
                        .WithValidation(CommandResultValidation.None);

                var commandResult = command.ExecuteBufferedAsync(Encoding.UTF8).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(commandResult.StandardError))
                {
                    // The disconnect check runs first, so a vanished device surfaces as
                    // DeviceDisconnectedException rather than as a generic shell error.
                    if (IsDeviceDisconnectedError(commandResult.StandardError))
                        throw new Shared.DeviceDisconnectedException(name);
                    throw new ShellCommandException(commandResult.StandardError);
                }

                return commandResult;
            }

            /// <summary>
            /// Same invocation as ExecuteDeviceCommand, but other stderr comes back as an Error
            /// value instead of an exception. Disconnect messages still throw. When stderr has
            /// text, stdout is dropped.
            /// </summary>
            internal FSharpResult<string, string> ExecuteDeviceResult(Shared.AdbName adbName, string arg)
            {
                var name = adbName.Item;
                var command =
                    Cli
                        .Wrap(executableFileName)
                        .WithArguments($"-s {name} {arg}")
                        .WithValidation(CommandResultValidation.None);

                var commandResult = command.ExecuteBufferedAsync(Encoding.UTF8).GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(commandResult.StandardError))
                    return FSharpResult<string, string>.NewOk(commandResult.StandardOutput);
                if (IsDeviceDisconnectedError(commandResult.StandardError))
                    throw new Shared.DeviceDisconnectedException(name);
                return FSharpResult<string, string>.NewError(commandResult.StandardError);
            }

            /// <summary>
            /// Returns stdout as is; stderr is not looked at.
            /// </summary>
            internal string ToIdResult(BufferedCommandResult commandResult)
            {
                return commandResult.StandardOutput;
            }

            internal T ValidateExecuteOutput<T>(FSharpFunc<string, T> validation, BufferedCommandResult commandResult)
            {
                return validation.Invoke(commandResult.StandardOutput);
            }

            /// <summary>
            /// Sends the error text to errorValidation and the output text to outputValidation. For
            /// Unit-returning callers, the error handler decides whether a given stderr message is
            /// fatal (throw) or tolerated (return null).
            /// </summary>
            internal T ValidateExecuteResult<T>(FSharpFunc<string, T> outputValidation, FSharpFunc<string, T> errorValidation, FSharpResult<string, string> commandResult)
            {
                if (commandResult.IsError)
                    return errorValidation.Invoke(commandResult.ErrorValue);
                return outputValidation.Invoke(commandResult.ResultValue);
            }

            /// <summary>
            /// pm list packages uses its argument as a filter. The check is a case-insensitive
            /// substring test on the printed lines, so a longer package name that contains
            /// packageName also yields true.
            /// </summary>
            internal bool IsInstalled(Shared.AdbName adbName, string packageName)
            {
                return ExecuteDeviceCommand(adbName, $"shell pm list packages {packageName}")
                    .StandardOutput.Contains(packageName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Blank output, output without a versionName line, and any non-disconnect stderr all
            /// give None (null). When several versionName lines exist, the first one wins.
            /// </summary>
            internal FSharpOption<SharedTypes.VersionName> GetPackageVersion(Shared.AdbName adbName, string packageName)
            {
                return ValidateExecuteResult(
                    FuncConvert.FromFunc<string, FSharpOption<SharedTypes.VersionName>>(output =>
                    {
                        if (string.IsNullOrWhiteSpace(output))
                            return null;
                        var match = versionNameRegex.Match(output);
                        return match.Success
                            ? FSharpOption<SharedTypes.VersionName>.Some(SharedTypes.VersionName.NewVersionName(match.Groups["VersionName"].Value))
                            : null;
                    }),
                    FuncConvert.FromFunc<string, FSharpOption<SharedTypes.VersionName>>(_ => null),
                    ExecuteDeviceResult(adbName, $"shell dumpsys package {packageName}"));
            }

            internal FSharpOption<PackageDetails> GetOwnerAppPackageDetails(Shared.AdbName adbName)
            {
                // -t 3 gives dumpsys a three-second timeout. Any stderr, including the
                // device_policy failures that IsDeviceDisconnectedError recognizes, throws here.
                var commandResult = ExecuteDeviceCommand(adbName, "shell dumpsys -t 3 device_policy");
                var output = commandResult.StandardOutput;
                FSharpOption<Shared.ComponentName> componentName = null;
                // The admin pattern is tried only when the heading text appears somewhere in the
                // output. The first DeviceAdminInfo match anywhere in that output is then used.
                if (output.Contains("Enabled Device Admins", StringComparison.OrdinalIgnoreCase))
                {
                    var match = ownerAppRegex.Match(output);
                    if (match.Success)
                        componentName = FSharpOption<Shared.ComponentName>.Some(Shared.ComponentName.Create(match.Groups["ComponentName"].Value));
                }

                if (componentName == null)
                    return null;

                // The component's first field is used as the package name, so a second adb call
                // fetches that package's versionName.
                var packageName = componentName.Value.Item1;
                return FSharpOption<PackageDetails>.Some(
                    new PackageDetails(componentName.Value, GetPackageVersion(adbName, packageName.Item)));
            }

            /// <summary>
            /// propName is formatted through string interpolation, so its ToString text becomes the
            /// property key. Trim removes the trailing newline. An unset property yields an empty
            /// string, because getprop prints an empty line for it.
            /// </summary>
            internal string GetDeviceProp<T>(Shared.AdbName adbName, T propName)
            {
                var commandResult = ExecuteDeviceCommand(adbName, $"shell getprop {propName}");
                return commandResult.StandardOutput.Trim();
            }

            internal Shared.Serial GetDeviceSerial(Shared.AdbName identifier)
            {
                // A vendor serial property is tried first; ro.serialno is used only when that
                // property is blank.
                var deviceSerial = GetDeviceProp<string>(identifier, "sys.kirk.sn");
                if (string.IsNullOrWhiteSpace(deviceSerial))
                {
                    // Standard Android or Quest 1
                    return Shared.Serial.NewSerial(GetDeviceProp<string>(identifier, "ro.serialno"));
                }
                return Shared.Serial.NewSerial(deviceSerial);
            }

            internal string GetDeviceManufacturer(Shared.AdbName adbName)
            {
                return GetDeviceProp<string>(adbName, "ro.product.manufacturer");
            }

            internal string GetDeviceModel(Shared.AdbName adbName)
            {
                // A vendor model property is preferred; when it is blank, the standard
                // ro.product.model is read with a second call.
                var model = GetDeviceProp<string>(adbName, "pxr.vendorhw.product.model");
                if (string.IsNullOrWhiteSpace(model))
                    return GetDeviceProp<string>(adbName, "ro.product.model");
                return model;
            }

            internal Shared.Abi.AbiType GetDeviceAbi(Shared.AdbName adbName)
            {
                return Shared.Abi.parse(GetDeviceProp<string>(adbName, "ro.product.cpu.abi"));
            }

            internal FSharpOption<DeviceSpace> GetDeviceSpace(Shared.AdbName adbName)
            {
                var commandResult = ExecuteDeviceCommand(adbName, "shell df /data");
                var output = commandResult.StandardOutput;
                // df must print a header containing "Filesystem". The first row after the header
                // is split on tabs and spaces, and columns 2 and 3 become Used and Available. For
                // example, "/dev/block/dm-5 5000 1200 3800 24% /data" gives Used 1200 and
                // Available 3800.
                if (output.Contains("Filesystem", StringComparison.OrdinalIgnoreCase))
                {
                    var fileSystem = output
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Skip(1)
                        .FirstOrDefault();
                    // A header with no data row after it yields None rather than an exception.
                    if (fileSystem == null)
                        return null;

                    var fileSystemDetails = fileSystem.Split(new[] { "\t", " " }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    return FSharpOption<DeviceSpace>.Some(
                        new DeviceSpace(
                            long.Parse(fileSystemDetails[2], CultureInfo.InvariantCulture),
                            long.Parse(fileSystemDetails[3], CultureInfo.InvariantCulture)));
                }

                // Output without the header is raised as a shell error that carries the raw text.
                throw new ShellCommandException(output);
            }

            internal int GetDeviceApiVersion(Shared.AdbName adbName)
            {
                // An empty or non-numeric property makes int.Parse throw a FormatException.
                return int.Parse(GetDeviceProp<string>(adbName, "ro.build.version.sdk"), CultureInfo.InvariantCulture);
            }

            internal FSharpOption<string> GetDeviceFirmwareVersion(Shared.AdbName adbName)
            {
                string version;
                // The model string from GetDeviceModel picks the firmware source. One tag reads a
                // system package's versionName, three tags read ro.product.version, one reads
                // ro.build.version.lumin, and every other model reads a launcher package's
                // versionName.
                switch (Shared.SetupModel.FromString(GetDeviceModel(adbName)).Tag)
                {
                    case Shared.SetupModel.Tags.Quest:
                        version = GetPackageVersionName(this, adbName, "com.oculus.vrshell");
                        break;
                    case Shared.SetupModel.Tags.ViveFocus3:
                    case Shared.SetupModel.Tags.ViveXrElite:
                    case Shared.SetupModel.Tags.ViveFlow:
                        version = GetDeviceProp<string>(adbName, "ro.product.version");
                        break;
                    case Shared.SetupModel.Tags.MagicLeap:
                        version = GetDeviceProp<string>(adbName, "ro.build.version.lumin");
                        break;
                    default:
                        version = GetPackageVersionName(this, adbName, "com.htc.mobilevr.launcher");
                        break;
                }

                // When the model-specific value is rejected by tryNonEmpty, ro.build.display.id is
                // tried next. The result is None only when that property is rejected too.
                var firmwareVersion = Shared.tryNonEmpty(version);
                if (firmwareVersion != null)
                    return FSharpOption<string>.Some(firmwareVersion.Value);

                var displayId = Shared.tryNonEmpty(GetDeviceProp<string>(adbName, "ro.build.display.id"));
                if (displayId != null)
                    return FSharpOption<string>.Some(displayId.Value);

                return null;
            }

            /// <summary>
            /// Gathers the device details in a fixed order into an eight-slot Tuple whose last slot
            /// nests as its own Tuple, which is .NET's TRest convention. This is the shape the
            /// function passed to DeviceStatus.fromString must return. Each field is a separate adb
            /// call, so one exception aborts the whole read.
            /// </summary>
            private Tuple<FSharpOption<SharedTypes.PackageName>, Shared.Serial, string, Shared.Abi.AbiType, Shared.Abi.AbiType[], FSharpOption<long>, FSharpOption<long>, Tuple<FSharpOption<string>>> ReadDeviceDetails(Shared.AdbName adbName)
            {
                var ownerApp = GetOwnerAppPackageDetails(adbName);
                // Only the owner's package name is kept; its version, which
                // GetOwnerAppPackageDetails also fetched, is discarded.
                var ownerPackageName = ownerApp == null
                    ? null
                    : FSharpOption<SharedTypes.PackageName>.Some(ownerApp.Value.ComponentName.Item1);
                var serial = GetDeviceSerial(adbName);
                var manufacturer = GetDeviceProp<string>(adbName, "ro.product.manufacturer");
                var abi = Shared.Abi.parse(GetDeviceProp<string>(adbName, "ro.product.cpu.abi"));
                var supportedAbis = GetDeviceSupportedAbis(adbName);
                var firmwareVersion = GetDeviceFirmwareVersion(adbName);
                var space = GetDeviceSpace(adbName);
                var available = space == null ? null : FSharpOption<long>.Some(space.Value.Available);
                // Total is Available plus Used; with the df example above, 3800 + 1200 gives 5000.
                var total = space == null ? null : FSharpOption<long>.Some(space.Value.Available + space.Value.Used);

                return new Tuple<FSharpOption<SharedTypes.PackageName>, Shared.Serial, string, Shared.Abi.AbiType, Shared.Abi.AbiType[], FSharpOption<long>, FSharpOption<long>, Tuple<FSharpOption<string>>>(
                    ownerPackageName, serial, manufacturer, abi, supportedAbis, available, total, new Tuple<FSharpOption<string>>(firmwareVersion));
            }

            internal Shared.DeviceStatus.Status GetDeviceStatus(Shared.AdbName adbName, string status)
            {
                // The details are passed as a deferred Unit function, so the adb queries in
                // ReadDeviceDetails run only when that function is invoked.
                return Shared.DeviceStatus.fromString(
                    FuncConvert.FromFunc<Unit, Tuple<FSharpOption<SharedTypes.PackageName>, Shared.Serial, string, Shared.Abi.AbiType, Shared.Abi.AbiType[], FSharpOption<long>, FSharpOption<long>, Tuple<FSharpOption<string>>>>(
                        _ => ReadDeviceDetails(adbName)),
                    status);
            }

            /// <summary>
            /// rm is expected to print nothing on stdout. A "No such file or directory" stderr is
            /// tolerated, so deleting an absent file succeeds. Any other stderr raises
            /// SetupDeviceException with SetupError.Downgrade.
            /// </summary>
            internal void DeleteFile(Shared.AdbName adbName, SharedTypes.FilePath filePath)
            {
                var deviceDestination = filePath.Item;
                ValidateExecuteResult(
                    FuncConvert.FromFunc<string, Unit>(output =>
                    {
                        if (!string.IsNullOrWhiteSpace(output))
                            throw new ShellCommandException(output);
                        return null;
                    }),
                    FuncConvert.FromFunc<string, Unit>(error =>
                    {
                        if (!error.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase))
                            throw new Shared.SetupDeviceException(Shared.SetupError.Downgrade);
                        return null;
                    }),
                    ExecuteDeviceResult(adbName, $"shell rm {deviceDestination}"));
            }

            internal BufferedCommandResult DeleteQuestAccounts(Shared.AdbName adbName)
            {
                // The first step pauses three seconds after the key event; the navigation steps
                // pause half a second each.
                var wakeUp = KeyEventCommand(3, 3.0);
                var dpadUp = KeyEventCommand(19, 0.5);
                var dpadDown = KeyEventCommand(20, 0.5);
                var dpadRight = KeyEventCommand(22, 0.5);
                var enter = KeyEventCommand(66, 0.5);

                var firmwareVersion = GetDeviceFirmwareVersion(adbName);
                // When the firmware is missing or does not parse, isV62OrLater is false and the
                // shorter key path is used. A major version of 62 or above adds one extra down
                // press before the first enter.
                var systemVersion = firmwareVersion == null ? null : Shared.SystemVersion.tryParse(firmwareVersion.Value);
                var isV62OrLater = systemVersion != null && systemVersion.Value.Major >= 62;

                var commands = new List<string>
                {
                    // wake up shell
                    wakeUp,

                    // navigate to Accounts list
                    "am start -n 'com.android.settings/.Settings$AccountDashboardActivity'",
                    "sleep 5.000000",

                    dpadDown,
                    dpadUp,
                    dpadDown,
                };

                if (isV62OrLater)
                    commands.Add(dpadDown);

                commands.AddRange(new[]
                {
                    enter,
                    dpadDown,
                    dpadDown,
                    enter,

                    dpadDown,
                    dpadRight,
                    enter,
                    enter,
                    dpadDown,
                    dpadDown,
                    enter,

                    dpadDown,
                    dpadRight,
                    enter,
                    enter,
                    dpadDown,
                    dpadDown,
                    enter,

                    dpadDown,
                    dpadRight,
                    enter,
                    enter,
                    dpadDown,
                    dpadDown,
                    enter,

                    dpadDown,
                    dpadRight,
                    enter,

                    // sleep to allow animations to finish
                    "sleep 0.500000",
                });

                // Joining with " && " runs the whole sequence in a single adb shell call and stops
                // at the first failing step. Any stderr then throws through ExecuteDeviceCommand.
                var deleteDialogue = string.Join(" && ", commands);

                return ExecuteDeviceCommand(adbName, $"shell {deleteDialogue}");
            }

            /// <summary>
            /// Acts on user 0 only. The pm output is returned unparsed, so callers must check it
            /// themselves.
            /// </summary>
            internal BufferedCommandResult SetPackageEnabled(bool isEnabled, Shared.AdbName adbName, SharedTypes.PackageName package)
            {
                var packageName = package.Item;
                return ExecuteDeviceCommand(adbName,
                    isEnabled
                        ? $"shell pm enable --user 0 {packageName}"
                        : $"shell pm disable-user --user 0 {packageName}");
            }

            public FSharpOption<Tuple<Shared.AdbName, string, string>> ParseConnectedDevice(string device)
            {
                // Splits an "adb devices -l" line on tabs and spaces. Token 0 is the identifier,
                // token 1 the state, and the first token starting with "model" goes to
                // NormalizeDeviceDetails; that token is null when the line has none.
                var parts = device.Split(new[] { "\t", " " }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var identifier = parts[0];
                var status = parts[1];
                var deviceDetails = parts.FirstOrDefault(prop => prop.StartsWith("model"));

                // Identifiers containing "emulator" and blank identifiers or states are skipped by
                // returning None.
                if (string.IsNullOrWhiteSpace(identifier) || identifier.Contains("emulator") || string.IsNullOrWhiteSpace(status))
                    return null;

                return FSharpOption<Tuple<Shared.AdbName, string, string>>.Some(
                    new Tuple<Shared.AdbName, string, string>(Shared.AdbName.NewAdbName(identifier), status, NormalizeDeviceDetails(deviceDetails)));
            }

            /// <summary>
            /// A device that disconnects while its status is being read is returned as None, so it
            /// drops out of the listing instead of failing the whole listing.
            /// </summary>
            internal FSharpOption<Shared.ConnectedDevice> GetConnectedDevice(string device)
            {
                try
                {
                    var parsed = ParseConnectedDevice(device);
                    if (parsed == null)
                        return null;

                    var (identifier, status, deviceDetails) = parsed.Value;
                    return FSharpOption<Shared.ConnectedDevice>.Some(
                        new Shared.ConnectedDevice(identifier, deviceDetails, GetDeviceStatus(identifier, status)));
                }
                catch (Shared.DeviceDisconnectedException)
                {
                    return null;
                }
            }

            /// <summary>
            /// Only the "several users" and "some accounts" messages are recognized. The first
            /// raises SetupError.Users, any unrecognized text is rethrown as a shell error, and the
            /// accounts case gets one model-specific recovery followed by a single retry.
            /// </summary>
            private Unit HandleSetDeviceOwnerError(Shared.AdbName adbName, Shared.SetupModel setupModel, Shared.ComponentName adminComponentName, FSharpFunc<string, Unit> validateOutput, string error)
            {
                if (error.Contains("Not allowed to set the device owner because there are already several users on the device", StringComparison.OrdinalIgnoreCase))
                    throw new Shared.SetupDeviceException(Shared.SetupError.Users);

                if (!error.Contains("Not allowed to set the device owner because there are already some accounts on the device", StringComparison.OrdinalIgnoreCase))
                    throw new ShellCommandException(error);

                switch (setupModel.Tag)
                {
                    case Shared.SetupModel.Tags.Quest:
                    {
                        // The ten-second sleep runs inside the same shell call, after the
                        // force-stop. If the output contains "Error:", a warning is logged and
                        // Unit is returned, so the owner stays unset without an exception.
                        var commandResult = ExecuteDeviceCommand(adbName, "shell am force-stop com.oculus.shellenv && sleep 10");
                        var commandOutput = commandResult.StandardOutput;
                        if (commandOutput.Contains("Error:", StringComparison.OrdinalIgnoreCase))
                            return logger.Invoke(LogEventLevel.Warning).Invoke("Tried force-stopping shell.");

                        // Accounts are removed through UI automation before the retry. If the
                        // retry also produces stderr, SetupError.Accounts is raised.
                        var deleteResult = DeleteQuestAccounts(adbName);
                        var deleteOutput = deleteResult.StandardOutput;
                        if (deleteOutput.Contains("Error:", StringComparison.OrdinalIgnoreCase))
                            throw new ShellCommandException(deleteOutput);

                        return ValidateExecuteResult(
                            validateOutput,
                            FuncConvert.FromFunc<string, Unit>(_ => throw new Shared.SetupDeviceException(Shared.SetupError.Accounts)),
                            ExecuteSetDeviceOwner(this, adbName, adminComponentName, null));
                    }

                    case Shared.SetupModel.Tags.ViveFocus3:
                    {
                        var htcLauncher = SharedTypes.PackageName.NewPackageName("com.htc.vrs.launcher");

                        // Disables the launcher for user 0 before retrying. If that output
                        // contains "Error:", only a warning is logged and nothing is retried.
                        var commandResult = SetPackageEnabled(false, adbName, htcLauncher);
                        var commandOutput = commandResult.StandardOutput;
                        if (commandOutput.Contains("Error:", StringComparison.OrdinalIgnoreCase))
                            return logger.Invoke(LogEventLevel.Warning).Invoke("Tried disabling HTC launcher for user.");

                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        // Runs on the retry's stdout: it re-enables the launcher, requires "new
                        // state: enabled", and then sends key event 3 to return home. A failed
                        // return home is only logged.
                        var retryOutput = FuncConvert.FromFunc<string, Unit>(output =>
                        {
                            if (output.Contains("Error:", StringComparison.OrdinalIgnoreCase))
                                throw new ShellCommandException(output);

                            var enableResult = SetPackageEnabled(true, adbName, htcLauncher);
                            if (!enableResult.StandardOutput.Contains("new state: enabled", StringComparison.OrdinalIgnoreCase))
                                throw new Shared.SetupDeviceException(Shared.SetupError.Accounts);

                            var homeResult = ExecuteDeviceCommand(adbName, "shell input keyevent 3");
                            if (homeResult.StandardOutput.Contains("Error:", StringComparison.OrdinalIgnoreCase))
                                return logger.Invoke(LogEventLevel.Warning).Invoke("Returning home failed. Try rebooting.");
                            return null;
                        });

                        // The arguments are crossed: retry stdout goes to retryOutput, while retry
                        // stderr goes to validateOutput, which accepts it only if it contains
                        // "success".
                        return ValidateExecuteResult(
                            retryOutput,
                            validateOutput,
                            ExecuteSetDeviceOwner(this, adbName, adminComponentName, null));
                    }

                    // Models without a recovery path fail straight away with SetupError.Accounts.
                    default:
                        throw new Shared.SetupDeviceException(Shared.SetupError.Accounts);
                }
            }

            /// <summary>
            /// Kills only adb processes whose executable path contains "Device Setup App", so adb
            /// servers from other locations keep running. The first exception, for example from
            /// reading MainModule, ends the loop and is logged, and kill-server still runs
            /// afterwards.
            /// </summary>
            void IAdb.KillServer()
            {
                try
                {
                    foreach (var adbProcess in Process.GetProcessesByName("adb"))
                    {
                        if (adbProcess.MainModule.FileName.Contains("Device Setup App"))
                            adbProcess.Kill();
                    }
                }
                catch (Exception ex)
                {
                    logger.Invoke(LogEventLevel.Error).Invoke(ex.Message);
                }

                ExecuteCommand("kill-server");
            }

            /// <summary>
            /// Skip(1) drops the header line of "adb devices -l". Each remaining line becomes an
            /// optional device, and the Nones are filtered out.
            /// </summary>
            FSharpList<Shared.ConnectedDevice> IAdb.GetConnectedDevices()
            {
                var devices = ListModule.OfSeq(
                    ToIdResult(ExecuteCommand("devices -l"))
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Skip(1)
                        .Select(device => GetConnectedDevice(device))
                        .Where(device => device != null)
                        .Select(device => device.Value));

                // The full parsed list is logged at Verbose on every call.
                logger.Invoke(LogEventLevel.Verbose).Invoke(devices);

                return devices;
            }

            string IAdb.GetDeviceModel(Shared.AdbName adbName)
            {
                return GetDeviceModel(adbName);
            }

            string IAdb.GetDeviceManufacturer(Shared.AdbName adbName)
            {
                return GetDeviceProp<string>(adbName, "ro.product.manufacturer");
            }

            /// <summary>
            /// Any failure, including an unparsable or empty property or a disconnect, yields
            /// version "0", so comparisons see the lowest possible version.
            /// </summary>
            NuGetVersion IAdb.GetViveFlowFirmwareVersion(Shared.AdbName adbName)
            {
                try
                {
                    return new NuGetVersion(GetDeviceProp<string>(adbName, "ro.product.version"));
                }
                catch (Exception)
                {
                    return new NuGetVersion("0");
                }
            }

            NuGetVersion IAdb.GetAndroidVersion(Shared.AdbName adbName)
            {
                // No fallback here: NuGetVersion throws if the release string does not parse.
                return new NuGetVersion(GetDeviceProp<string>(adbName, "ro.build.version.release"));
            }

            void IAdb.SetQuestSleepEnabled(Shared.AdbName adbName, bool isEnabled)
            {
                logger.Invoke(LogEventLevel.Verbose).Invoke($"{adbName} - Setting Quest Sleep to {isEnabled}.");

                // The two branches chain different commands with &&, but each ends up running an
                // am broadcast, and that broadcast is what prints the "Broadcast completed" text
                // checked below.
                var command =
                    isEnabled
                        ? "shell am broadcast -a com.oculus.vrpowermanager.automation_disable && svc power stayon false"
                        : "shell svc power stayon true && am broadcast -a com.oculus.vrpowermanager.prox_close";

                var commandResult = ExecuteDeviceCommand(adbName, command);
                var commandOutput = commandResult.StandardOutput;
                if (!commandOutput.Contains("Broadcast completed", StringComparison.OrdinalIgnoreCase))
                    throw new ShellCommandException(commandOutput);
            }

            void IAdb.SetQuestGuardianEnabled(Shared.AdbName adbName, bool isEnabled)
            {
                logger.Invoke(LogEventLevel.Verbose).Invoke($"{adbName} - Setting Quest Guardian to {isEnabled}.");

                // setprop prints nothing on success, so any stdout is treated as an error.
                var command =
                    isEnabled
                        ? "shell setprop debug.oculus.guardian_pause 0"
                        : "shell setprop debug.oculus.guardian_pause 1";

                var commandResult = ExecuteDeviceCommand(adbName, command);
                var commandOutput = commandResult.StandardOutput;
                if (!string.IsNullOrEmpty(commandOutput))
                    throw new ShellCommandException(commandOutput);
            }

            void IAdb.SetElviriaEnvironment(Shared.AdbName adbName, Shared.BackendEnvironment backendEnvironment)
            {
                logger.Invoke(LogEventLevel.Verbose).Invoke($"{adbName} - Setting ELVIRIA environment to {backendEnvironment}.");

                // Production just removes the marker file, and an already absent file is tolerated
                // by DeleteFile.
                if (backendEnvironment.IsProduction)
                {
                    DeleteFile(adbName, SharedTypes.FilePath.NewFilePath("/sdcard/.elviria-environment"));
                    return;
                }

                // The Result of this setprop call is discarded, so only a disconnect from it can
                // throw.
                ExecuteDeviceResult(adbName, "shell setprop persist.elviria.environment \"staging\"");
                // The redirect runs in the device shell, because the whole string is passed to adb
                // shell. A successful echo into a file prints nothing, so any stdout throws.
                var commandResult = ExecuteDeviceCommand(adbName, "shell echo staging > /sdcard/.elviria-environment");
                var commandOutput = commandResult.StandardOutput;
                if (commandOutput.Length != 0)
                    throw new ShellCommandException(commandOutput);
            }

            void IAdb.Broadcast(Shared.AdbName adbName, Shared.ComponentName componentName, SharedTypes.ActionName action, IEnumerable<Tuple<string, string>> extras)
            {
                var actionName = action.Item;
                // For extras [("mode","kiosk")], the command becomes am broadcast -n <component>
                // -a <action> -e mode kiosk. The whole string is double-quoted so the device shell
                // receives it as one command.
                var parameters = string.Join(" ",
                    new[] { $"-n {componentName}", $"-a {actionName}" }
                        .Concat(extras.Select(extra => $"-e {extra.Item1} {extra.Item2}")));
                var commandResult = ExecuteDeviceCommand(adbName, $"shell \"am broadcast {parameters}\"");
                var commandOutput = commandResult.StandardOutput;
                var regexMatch = broadcastResultRegex.Match(commandOutput);
                // Succeeds only when the result code parses to -1; a missing match or any other
                // code throws with the full stdout.
                if (regexMatch.Success &&
                    long.Parse(regexMatch.Groups["Code"].Value, CultureInfo.InvariantCulture) == -1L)
                    return;

                throw new ShellCommandException(commandOutput);
            }

            void IAdb.StartService(Shared.AdbName adbName, Shared.ComponentName componentName)
            {
                var sdkVersion = int.Parse(GetDeviceProp<string>(adbName, "ro.build.version.sdk"), CultureInfo.InvariantCulture);
                // API level 26 and above uses start-foreground-service; lower levels use
                // startservice.
                var command = sdkVersion >= 26 ? "start-foreground-service" : "startservice";
                var commandResult = ExecuteDeviceCommand(adbName, $"shell am {command} {componentName}");
                var commandOutput = commandResult.StandardOutput;
                // The check is case-insensitive, so any occurrence of "error" in stdout fails the
                // call.
                if (commandOutput.Contains("Error", StringComparison.OrdinalIgnoreCase))
                    throw new ShellCommandException(commandOutput);
            }

            bool IAdb.IsInstalled(Shared.AdbName adbName, string packageName)
            {
                return IsInstalled(adbName, packageName);
            }

            void IAdb.Install(Shared.AdbName adbName, SharedTypes.FilePath apk)
            {
                var apkPath = apk.Item;
                // -r replaces an existing install, -t allows test packages, and -g grants the
                // runtime permissions listed in the manifest. stdout must contain "Success".
                // Because ExecuteDeviceResult drops stdout whenever stderr has text, any stderr
                // fails the install: DOWNGRADE maps to SetupError.Downgrade and everything else
                // becomes a shell error.
                ValidateExecuteResult(
                    FuncConvert.FromFunc<string, Unit>(output =>
                    {
                        if (!output.Contains("Success", StringComparison.OrdinalIgnoreCase))
                            throw new ShellCommandException(output);
                        return null;
                    }),
                    FuncConvert.FromFunc<string, Unit>(error =>
                    {
                        if (error.Contains("DOWNGRADE", StringComparison.OrdinalIgnoreCase))
                            throw new Shared.SetupDeviceException(Shared.SetupError.Downgrade);
                        throw new ShellCommandException(error);
                    }),
                    ExecuteDeviceResult(adbName, $"install -r -t -g \"{apkPath}\""));
            }

            void IAdb.Uninstall(Shared.AdbName adbName, SharedTypes.PackageName package)
            {
                var packageName = package.Item;
                // pm uninstall must print "Success"; a package that is not installed produces
                // other text and throws.
                var commandResult = ExecuteDeviceCommand(adbName, $"shell pm uninstall {packageName}");
                var commandOutput = commandResult.StandardOutput;
                if (!commandOutput.Contains("Success", StringComparison.OrdinalIgnoreCase))
                    throw new ShellCommandException(commandOutput);
            }

            void IAdb.CreateDirectory(Shared.AdbName adbName, SharedTypes.DirectoryPath directoryPath)
            {
                var path = directoryPath.Item;
                // The path is single-quoted for the device shell, and -p makes an existing
                // directory a silent no-op. Any stdout counts as failure.
                var commandResult = ExecuteDeviceCommand(adbName, $"shell mkdir -p '{path}'");
                var commandOutput = commandResult.StandardOutput;
                if (!string.IsNullOrWhiteSpace(commandOutput))
                    throw new ShellCommandException(commandOutput);
            }

            FSharpOption<PackageDetails> IAdb.GetOwnerAppPackageDetails(Shared.AdbName adbName)
            {
                return GetOwnerAppPackageDetails(adbName);
            }

            void IAdb.StartActivity(Shared.AdbName adbName, Shared.ComponentName componentName, FSharpOption<SharedTypes.ActionName> action, IEnumerable<Tuple<string, string>> extras)
            {
                // With no action, the parameter is an empty string, which only adds an extra space
                // to the command line.
                var actionParameter = action == null ? "" : $"-a {action.Value.Item}";
                var parameters = string.Join(" ",
                    new[] { actionParameter }
                        .Concat(extras.Select(extra => $"-e {extra.Item1} {extra.Item2}")));

                ValidateExecuteResult(
                    FuncConvert.FromFunc<string, Unit>(_ => null),
                    FuncConvert.FromFunc<string, Unit>(error =>
                    {
                        // stdout is ignored. stderr containing "Warning:" is tolerated; any other
                        // stderr throws.
                        if (!error.Contains("Warning:", StringComparison.OrdinalIgnoreCase))
                            throw new ShellCommandException(error);
                        return null;
                    }),
                    ExecuteDeviceResult(adbName, $"shell am start {parameters} {componentName}"));
            }

            void IAdb.SetDeviceOwner(Shared.AdbName adbName, Shared.SetupModel setupModel, Shared.ComponentName adminComponentName)
            {
                // This success check is shared with HandleSetDeviceOwnerError, so the first
                // attempt and the retry judge output the same way: case-insensitive "success" or a
                // ShellCommandException.
                var validateOutput = FuncConvert.FromFunc<string, Unit>(output =>
                {
                    if (!output.Contains("success", StringComparison.OrdinalIgnoreCase))
                        throw new ShellCommandException(output);
                    return null;
                });

                ValidateExecuteResult(
                    validateOutput,
                    FuncConvert.FromFunc<string, Unit>(error =>
                        HandleSetDeviceOwnerError(adbName, setupModel, adminComponentName, validateOutput, error)),
                    ExecuteSetDeviceOwner(this, adbName, adminComponentName, null));
            }

            void IAdb.RebootDevice(Shared.AdbName adbName)
            {
                logger.Invoke(LogEventLevel.Verbose).Invoke($"{adbName} - Rebooting device.");

                var commandResult = ExecuteDeviceCommand(adbName, "reboot");
                var commandOutput = commandResult.StandardOutput;
                // A reboot that reports "Error:" is only logged as a warning and never throws.
                if (commandOutput.Contains("Error:", StringComparison.OrdinalIgnoreCase))
                    logger.Invoke(LogEventLevel.Warning).Invoke("Tried rebooting after setup. Manual reboot may be required.");
            }

            void IAdb.PushFile(Shared.AdbName adbName, SharedTypes.FilePath file, string deviceDestination)
            {
                var filePath = file.Item;
                logger.Invoke(LogEventLevel.Verbose).Invoke($"{adbName} - Pushing file from {filePath} to {deviceDestination}.");

                // Both paths are double-quoted on the host side. stdout is ignored and any
                // non-disconnect stderr throws.
                ValidateExecuteResult(
                    FuncConvert.FromFunc<string, Unit>(_ => null),
                    FuncConvert.FromFunc<string, Unit>(error => throw new ShellCommandException(error)),
                    ExecuteDeviceResult(adbName, $"push \"{filePath}\" \"{deviceDestination}\""));
            }

            void IAdb.GrantPermission(Shared.AdbName adbName, SharedTypes.PackageName package, Shared.Permission permission)
            {
                var packageName = package.Item;
                var permissionName = permission.Item;
                // appops set prints nothing when it succeeds, so any stdout throws with that text.
                var commandResult = ExecuteDeviceCommand(adbName, $"shell appops set {packageName} {permissionName} allow");
                var commandOutput = commandResult.StandardOutput;
                if (!string.IsNullOrWhiteSpace(commandOutput))
                    throw new ShellCommandException(commandOutput);
            }
        }
    }
}
