/*
 * Builds and runs an ordered, weighted plan for setting up a headset over adb. GetDeviceSetupSteps
 * turns the inputs into a list of Step values, each pairing a weight with a SetupStep. SetUp walks
 * that list, reports progress through onProgress before each step, and sends each step to an adb
 * call or to one of the DeviceSetup helpers. If anything fails, SetUp turns Quest sleep and
 * guardian back on, cleans up dependencies and rethrows. The logger, fileHelper and adb fields are
 * the collaborators the helpers share. RetryLoop is a standalone recursive retry helper.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Threading;
using static ELVIRIA.Setup.Adb;
using static ELVIRIA.Setup.ConfigPackage;
using static ELVIRIA.Setup.FileHelper;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Serilog.Events;
using static ELVIRIA.Setup.Shared;
using ELVIRIA.Core;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    public static partial class Device
    {
        /// <summary>
        /// Calls action, and on a failure calls before and then recurses with one fewer retry. With
        /// retriesRemaining = 2 this makes at most three attempts: the first call plus two retries.
        /// When retriesRemaining is zero or less, the last exception is rethrown. Recursion depth
        /// grows by one per retry.
        /// </summary>
        internal static T RetryLoop<T>(FSharpFunc<Unit, Unit> before, FSharpFunc<Unit, T> action, int retriesRemaining)
        {
            try
            {
                return action.Invoke(null);
            }
            catch (DeviceDisconnectedException)
            {
                // A disconnected device is rethrown at once, without calling before or using up a
                // retry.
                throw;
            }
            catch (Exception)
            {
                if (retriesRemaining > 0)
                {
                    // before runs only between attempts, never ahead of the first one, so here it
                    // acts as the delay or reset before the next try.
                    before.Invoke(null);
                    return RetryLoop<T>(before, action, retriesRemaining - 1);
                }
                throw;
            }
        }

        /// <summary>
        /// Immutable pair of a relative weight and the setup action it stands for. Equality,
        /// hashing and ordering all compare weight first and then setupStep, so two Steps match
        /// only when both fields do.
        /// </summary>
        [Serializable]
        public sealed class Step : IEquatable<Step>, System.Collections.IStructuralEquatable, IComparable<Step>, IComparable, System.Collections.IStructuralComparable
        {
            /// <summary>
            /// Relative cost used to split progress. Install steps get file length times 20; the
            /// other steps get the small constants chosen in GetDeviceSetupSteps.
            /// </summary>
            internal long weight;
            internal Shared.SetupStep setupStep;

            public long Weight
            {
                get { return weight; }
            }

            public Shared.SetupStep SetupStep
            {
                get { return setupStep; }
            }

            public Step(long weight, Shared.SetupStep setupStep)
            {
                this.weight = weight;
                this.setupStep = setupStep;
            }

            public override string ToString()
            {
                // The F# "%+A" structured format prints the record with its field values, which
                // makes it readable in logs.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<Step, string>>(
                    new PrintfFormat<FSharpFunc<Step, string>, Unit, string, string, Step>("%+A")).Invoke(this);
            }

            /// <summary>
            /// A null argument sorts before any Step, so this returns 1. Weights are compared
            /// first, and only equal weights fall through to comparing setupStep with the generic
            /// F# comparer.
            /// </summary>
            public int CompareTo(Step obj)
            {
                if (obj == null)
                {
                    return 1;
                }
                int num = weight.CompareTo(obj.weight);
                if (num < 0)
                {
                    return num;
                }
                if (num > 0)
                {
                    return num;
                }
                return setupStep.CompareTo(obj.setupStep, LanguagePrimitives.GenericComparer);
            }

            public int CompareTo(object obj)
            {
                // The cast throws InvalidCastException for objects that are not Steps. A null
                // argument becomes a null Step and returns 1.
                return CompareTo((Step)obj);
            }

            /// <summary>
            /// Same ordering as CompareTo(Step), but the caller's comparer decides ties between
            /// setupStep values.
            /// </summary>
            public int CompareTo(object obj, System.Collections.IComparer comp)
            {
                Step other = (Step)obj;
                if (other == null)
                {
                    return 1;
                }
                int num = weight.CompareTo(other.weight);
                if (num < 0)
                {
                    return num;
                }
                if (num > 0)
                {
                    return num;
                }
                return setupStep.CompareTo(other.setupStep, comp);
            }

            /// <summary>
            /// Mixes setupStep's hash into the running value first and then weight, shifting the
            /// accumulator each round so field order matters.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                int hash = 0;
                hash = -1640531527 + (setupStep.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                // Folds the 64-bit weight into 32 bits by XORing its low and high halves. For
                // example, weight 5 gives 5 ^ 0 = 5.
                hash = -1640531527 + (((int)weight ^ (int)(weight >> 32)) + ((hash << 6) + (hash >> 2)));
                return hash;
            }

            /// <summary>
            /// Uses the same fields as Equals, so Steps that are equal always produce the same
            /// hash.
            /// </summary>
            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Structural equality using the caller's comparer for setupStep. Any object that is
            /// not a Step, null included, is unequal.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (obj is Step step)
                {
                    if (weight == step.weight)
                    {
                        return setupStep.Equals(step.setupStep, comp);
                    }
                    return false;
                }
                return false;
            }

            /// <summary>
            /// Packs the weights of every step, this step's position and its SetupStep into a
            /// SetupProgress. The position is the first index of an equal Step, so if two steps
            /// have the same weight and SetupStep, both report the first one's index. FindIndex
            /// throws if no element matches, so this must be called with the list the step came
            /// from.
            /// </summary>
            public SetupProgress ToSetupProgress(FSharpList<Step> steps)
            {
                FSharpList<long> weights = ListModule.Map(FSharpFunc<Step, long>.FromConverter(step => step.weight), steps);
                return new SetupProgress(
                    weights,
                    ListModule.FindIndex(FSharpFunc<Step, bool>.FromConverter(step => step.Equals(this, LanguagePrimitives.GenericEqualityComparer)), steps),
                    setupStep);
            }

            /// <summary>
            /// Null is never equal. Otherwise weight and setupStep must both match.
            /// </summary>
            public bool Equals(Step obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (weight == obj.weight)
                {
                    return setupStep.Equals(obj.setupStep);
                }
                return false;
            }

            public override bool Equals(object obj)
            {
                if (obj is Step step)
                {
                    return Equals(step);
                }
                return false;
            }
        }

        [Serializable]
        public partial class DeviceSetup : IDevice
        {
            /// <summary>
            /// Curried log sink: it takes a level, then a message.
            /// </summary>
            internal FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> logger;
            /// <summary>
            /// Gives the sizes of local files for install weights and writes the local settings
            /// files that get pushed to the device.
            /// </summary>
            internal IFileHelper fileHelper;
            internal IConfigPackage configPackageHelper;
            /// <summary>
            /// Every device interaction goes through this adb wrapper, so it is the seam that tests
            /// replace.
            /// </summary>
            internal IAdb adb;

            /// <summary>
            /// Returns the plan in a fixed order: preparation, dependency installs, owner and token
            /// steps, app installs, file installs, then finishing steps. Only the ViveFlow firmware
            /// check and the installed-package check touch the device here.
            /// </summary>
            public FSharpList<Step> GetDeviceSetupSteps(AdbName adbName, SetupModel model, FSharpOption<RefreshToken> refreshToken, FSharpOption<Tuple<FSharpOption<SetupApiTokenAuth>, JSON>> settings, FSharpList<FileInfo> dependencies, FSharpList<FileInfo> apps, FSharpList<FileInfo> files, FSharpOption<ConfiguredEndpoints> configuredEndpoints)
            {
                // An empty dependency list fails before any device query, so no plan exists
                // without at least one dependency.
                if (dependencies.IsEmpty)
                {
                    throw new SetupDeviceException(SetupError.DependenciesNotFound);
                }
                // True when the package named by Core.Configuration.Package.Name is already on the
                // device. In that case a cleanup step is added to the preparation steps.
                bool hasLauncher = adb.IsInstalled(adbName, Core.Configuration.Package.Name.Item);
                // Install weight is the byte length times 20. For example, a 3,000,000-byte file
                // weighs 60,000,000, so file installs dominate the progress bar next to the fixed
                // steps.
                FSharpList<Step> dependencySteps = ListModule.Map(FSharpFunc<FileInfo, Step>.FromConverter(dependency => new Step(fileHelper.GetFileLength(dependency) * 20L, SetupStep.NewInstallingDependency(dependency.FullName))), dependencies);
                FSharpList<Step> installedApps = ListModule.Map(FSharpFunc<FileInfo, Step>.FromConverter(app => new Step(fileHelper.GetFileLength(app) * 20L, SetupStep.NewInstallingApplication(app.FullName))), apps);
                FSharpList<Step> installedFiles = ListModule.Map(FSharpFunc<FileInfo, Step>.FromConverter(file => new Step(fileHelper.GetFileLength(file) * 20L, SetupStep.NewInstallingFile(file.FullName))), files);

                var builder = new List<Step>();
                // On Quest, sleep and guardian are switched off first and switched back on in the
                // finishing steps, so the device stays usable after setup.
                if (model.Equals(SetupModel.Quest, LanguagePrimitives.GenericEqualityComparer))
                {
                    builder.Add(new Step(1L, SetupStep.DisablingSleep));
                    builder.Add(new Step(1L, SetupStep.DisablingGuardian));
                }
                builder.Add(new Step(5L, SetupStep.SettingEnvironment));
                if (hasLauncher)
                {
                    // Weighs 25 per dependency, so two dependencies give 50. The int product
                    // widens to long.
                    builder.Add(new Step(dependencies.Length * 25, SetupStep.CleaningUpDependencies));
                }
                FSharpList<Step> preparationSteps = ListModule.OfSeq(builder);

                builder = new List<Step>();
                // Setting the device owner weighs 100 on Quest and 25 on every other model.
                builder.Add(new Step(model.Equals(SetupModel.Quest, LanguagePrimitives.GenericEqualityComparer) ? 100L : 25L, SetupStep.SettingDeviceOwner));
                // A null F# option is None, so each optional step is added only when its input is
                // Some.
                if (configuredEndpoints != null)
                {
                    builder.Add(new Step(20L, SetupStep.ConfigureEndpoints));
                }
                if (refreshToken != null)
                {
                    builder.Add(new Step(100L, SetupStep.SettingRefreshToken));
                }
                FSharpList<Step> ownerSteps = ListModule.OfSeq(builder);

                builder = new List<Step>();
                if (settings != null)
                {
                    builder.Add(new Step(20L, SetupStep.ConfigureClientSettings));
                }
                if (model.Equals(SetupModel.Quest, LanguagePrimitives.GenericEqualityComparer))
                {
                    builder.Add(new Step(1L, SetupStep.EnablingSleep));
                    builder.Add(new Step(1L, SetupStep.EnablingGuardian));
                }
                // Because && short-circuits, only ViveFlow devices are asked for their firmware
                // version. Those below 1.98.8888.01 get a final reboot.
                if (model.Equals(SetupModel.ViveFlow, LanguagePrimitives.GenericEqualityComparer) && adb.GetViveFlowFirmwareVersion(adbName) < new NuGetVersion("1.98.8888.01"))
                {
                    builder.Add(new Step(10L, SetupStep.Rebooting));
                }
                FSharpList<Step> finishingSteps = ListModule.OfSeq(builder);

                // Example: a Quest with the package installed, one dependency, no token,
                // endpoints, settings, apps or files gives DisablingSleep, DisablingGuardian,
                // SettingEnvironment, CleaningUpDependencies, InstallingDependency,
                // SettingDeviceOwner, EnablingSleep, EnablingGuardian.
                return ListModule.Append(preparationSteps, ListModule.Append(dependencySteps, ListModule.Append(ownerSteps, ListModule.Append(installedApps, ListModule.Append(installedFiles, finishingSteps)))));
            }

            /// <summary>
            /// First asks the package's removal receiver to let go, then uninstalls it with
            /// retries. If either part fails, the fallback broadcast is tried, and a failure there
            /// is only logged. The launcher check at the end runs in every case. SetUp passes
            /// hasLauncher as "more than one dependency file".
            /// </summary>
            public void CleanUpDependencies(AdbName adbName, bool hasLauncher)
            {
                FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Verbose, $"{adbName} - Cleaning up dependencies.");
                try
                {
                    adb.Broadcast(adbName, Configuration.DeviceOwner.RemovalReceiver.ComponentName, Core.Configuration.DeviceOwner.RemovalReceiver.Action.Name, FSharpList<Tuple<string, string>>.Empty);
                    // Hands retry a count of 2, a 3-second sleep and the uninstall. The sleep
                    // gives the device time between uninstall attempts.
                    retry<Unit>(2,
                        FSharpFunc<Unit, Unit>.FromConverter(_ =>
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(3.0));
                            return null;
                        }),
                        FSharpFunc<Unit, Unit>.FromConverter(_ =>
                        {
                            adb.Uninstall(adbName, PackageName.NewPackageName(Core.Configuration.Package.Name.Item));
                            return null;
                        }));
                }
                catch (Exception)
                {
                    // Fallback when the broadcast or the uninstall threw. Its own failure is
                    // swallowed after a warning, so cleanup goes on to the launcher check.
                    try
                    {
                        adb.Broadcast(adbName, Configuration.SetupDevice.Receiver.ComponentName, Core.Configuration.SetupDevice.Intent.OverrideMyPackageReplacedAction, FSharpList<Tuple<string, string>>.Empty);
                    }
                    catch (Exception)
                    {
                        FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Warning, $"{adbName} - OverrideMyPackageReplacedAction broadcast is not available.");
                    }
                }
                // The device is asked about the launcher even when hasLauncher is false, but the
                // launcher is uninstalled only when both conditions hold.
                bool isLauncherInstalled = adb.IsInstalled(adbName, Core.Configuration.Launcher.Name.Item);
                if (hasLauncher && isLauncherInstalled)
                {
                    adb.Uninstall(adbName, PackageName.NewPackageName(Core.Configuration.Launcher.Name.Item));
                }
            }

            /// <summary>
            /// Starts the client app and grants its permissions first, then reads the current
            /// owner. The owner is set only when it is missing or belongs to a different component,
            /// which keeps repeated setups from failing on a device that is already configured.
            /// </summary>
            public void SetDeviceOwner(AdbName adbName, SetupModel deviceModel)
            {
                StartClientApp(adbName);
                GrantClientAppPermissions(adbName);
                FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Verbose, $"{adbName} - Setting Device Owner.");
                FSharpOption<PackageDetails> deviceOwner = adb.GetOwnerAppPackageDetails(adbName);
                // A null option means the device reports no owner app, so setup continues to
                // adb.SetDeviceOwner.
                if (deviceOwner != null && deviceOwner.Value.ComponentName.Equals(Configuration.DeviceOwner.Receiver.ComponentName, LanguagePrimitives.GenericEqualityComparer))
                {
                    FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Information, $"{adbName} - Not setting device owner because it's already set to the client app.");
                    return;
                }
                FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Information, $"{adbName} - Setting device owner.");
                adb.SetDeviceOwner(adbName, deviceModel, Configuration.DeviceOwner.Receiver.ComponentName);
            }

            /// <summary>
            /// Does nothing for None. For Some, it calls the authenticator service with the token
            /// up to the given number of times, sleeping 3 seconds before each retry. SetUp passes
            /// 10.
            /// </summary>
            public void StoreRefreshToken(AdbName adbName, FSharpOption<RefreshToken> refreshToken, int retryAttempts)
            {
                OptionModule.Iterate(FSharpFunc<RefreshToken, Unit>.FromConverter(token =>
                {
                    string tokenValue = token.Item;
                    FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Verbose, $"{adbName} - Storing refresh token.");
                    return retry<Unit>(retryAttempts,
                        FSharpFunc<Unit, Unit>.FromConverter(_ =>
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(3.0));
                            return null;
                        }),
                        FSharpFunc<Unit, Unit>.FromConverter(_ =>
                        {
                            FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Debug, $"{adbName} - Attempting to call Service to authenticate device.");
                            string message = adb.CallService(adbName, Configuration.Authentication.SetupAuthenticatorService.ComponentName, FSharpList<string>.Cons(tokenValue, FSharpList<string>.Empty));
                            // Success is read only from the service's text output. Any reply
                            // without this exact, case-sensitive substring becomes a LoginFailed
                            // error that carries the reply, and retry treats it as a failed
                            // attempt.
                            if (!message.Contains("Refresh token set."))
                            {
                                throw new SetupDeviceException(SetupError.NewLoginFailed(message));
                            }
                            return null;
                        }));
                }), refreshToken);
            }

            /// <summary>
            /// The log line is written even for None, but the broadcast is sent only for Some. Each
            /// URL that is present becomes one extra key/value pair.
            /// </summary>
            public void ConfigureEndpoints(AdbName adbName, FSharpOption<ConfiguredEndpoints> configuredEndpoints)
            {
                FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Verbose, $"{adbName} - Sending configuration endpoints.");
                OptionModule.Iterate(FSharpFunc<ConfiguredEndpoints, Unit>.FromConverter(endpoints =>
                {
                    // Choose with the identity function drops the None entries. If only
                    // GraphQLApiUrl and ImageResizeUrl are set, the list holds two pairs. If none
                    // are set, the broadcast still goes out with an empty list.
                    FSharpList<Tuple<string, string>> endpointList = ListModule.Choose(
                        FSharpFunc<FSharpOption<Tuple<string, string>>, FSharpOption<Tuple<string, string>>>.FromConverter(x => x),
                        ListModule.OfArray(new[]
                        {
                            OptionModule.Map(FSharpFunc<string, Tuple<string, string>>.FromConverter(endpoint => new Tuple<string, string>(Core.Configuration.ConfigureDevice.Intent.GraphQLApi, endpoint)), endpoints.GraphQLApiUrl),
                            OptionModule.Map(FSharpFunc<string, Tuple<string, string>>.FromConverter(endpoint => new Tuple<string, string>(Core.Configuration.ConfigureDevice.Intent.GraphQLCurrentDevice, endpoint)), endpoints.GraphQLCurrentDeviceUrl),
                            OptionModule.Map(FSharpFunc<string, Tuple<string, string>>.FromConverter(endpoint => new Tuple<string, string>(Core.Configuration.ConfigureDevice.Intent.ImageResize, endpoint)), endpoints.ImageResizeUrl),
                            OptionModule.Map(FSharpFunc<string, Tuple<string, string>>.FromConverter(endpoint => new Tuple<string, string>(Core.Configuration.ConfigureDevice.Intent.UserAuthAuthority, endpoint)), endpoints.UserAuthenticationAuthorityUrl)
                        }));
                    adb.Broadcast(adbName, Configuration.ConfigureDevice.Receiver.ComponentName, Core.Configuration.ConfigureDevice.Intent.SetEndpointsAction, endpointList);
                    return null;
                }), configuredEndpoints);
            }

            /// <summary>
            /// For Some settings, pushes files to /sdcard/Setup/settings.json and then broadcasts
            /// that path to the setup receiver. Nothing is pushed or broadcast for None.
            /// </summary>
            public void ConfigureClientSettings(AdbName adbName, FSharpOption<Tuple<FSharpOption<SetupApiTokenAuth>, JSON>> clientSettings)
            {
                FSharpFunc<LogEventLevel, string>.InvokeFast<Unit>(logger, LogEventLevel.Verbose, $"{adbName} - Sending configuration settings.");
                OptionModule.Iterate(FSharpFunc<Tuple<FSharpOption<SetupApiTokenAuth>, JSON>, Unit>.FromConverter(settings =>
                {
                    OptionModule.Iterate(FSharpFunc<SetupApiTokenAuth, Unit>.FromConverter(auth =>
                    {
                        // When auth parsed, it is serialized on its own and pushed to the same
                        // device path that the full settings JSON uses next.
                        JSON apiKey = Json.serialize<SetupApiTokenAuth>(auth);
                        adb.PushFile(adbName, fileHelper.CreateLocalSettingsFile(apiKey), "/sdcard/Setup/settings.json");
                        return null;
                    }), settings.Item1);

                    JSON json = settings.Item2;
                    FilePath settingsFile = fileHelper.CreateLocalSettingsFile(json);
                    // The full settings JSON is pushed after the auth file, to the same device
                    // path, and before the broadcast that tells the client which file to read.
                    adb.PushFile(adbName, settingsFile, "/sdcard/Setup/settings.json");
                    adb.Broadcast(adbName, Configuration.SetupDevice.Receiver.ComponentName, Core.Configuration.SetupDevice.Intent.ConfigureDeviceAction, FSharpList<Tuple<string, string>>.Cons(new Tuple<string, string>(Core.Configuration.SetupDevice.Intent.ClientSettingsFile, "/sdcard/Setup/settings.json"), FSharpList<Tuple<string, string>>.Empty));
                    return null;
                }), clientSettings);
            }

            /// <summary>
            /// Drives a whole setup. It reads the model from the device, turns paths into FileInfo,
            /// builds the plan, and for each step reports progress first and then performs it.
            /// Steps run strictly in plan order, and the first exception stops the loop.
            /// </summary>
            public void SetUp(AdbName adbName, FSharpList<FilePath> dependencyFilePaths, FSharpList<FilePath> apps, FSharpList<FilePath> files, BackendEnvironment backendEnvironment, FSharpOption<RefreshToken> refreshToken, FSharpOption<Tuple<FSharpOption<SetupApiTokenAuth>, JSON>> settings, FSharpOption<ConfiguredEndpoints> configuredEndpoints, FSharpFunc<SetupProgress, Unit> onProgress)
            {
                SetupModel deviceModel = SetupModel.FromString(adb.GetDeviceModel(adbName));
                FSharpList<FileInfo> dependencyFiles = ListModule.Map(FSharpFunc<FilePath, FileInfo>.FromConverter(path => new FileInfo(path.Item)), dependencyFilePaths);
                FSharpList<FileInfo> appFiles = ListModule.Map(FSharpFunc<FilePath, FileInfo>.FromConverter(path => new FileInfo(path.Item)), apps);
                FSharpList<FileInfo> otherFiles = ListModule.Map(FSharpFunc<FilePath, FileInfo>.FromConverter(path => new FileInfo(path.Item)), files);

                try
                {
                    // Building the plan is inside the try, so a DependenciesNotFound error also
                    // triggers the restore-and-clean-up path below.
                    FSharpList<Step> deviceSteps = GetDeviceSetupSteps(adbName, deviceModel, refreshToken, settings, dependencyFiles, appFiles, otherFiles, configuredEndpoints);
                    foreach (Step step in deviceSteps)
                    {
                        // Progress is reported before the step runs, so the last callback marks
                        // the start of the final step, not its completion.
                        onProgress.Invoke(step.ToSetupProgress(deviceSteps));

                        Shared.SetupStep currentStep = step.setupStep;
                        switch (currentStep.Tag)
                        {
                            case SetupStep.Tags.DisablingSleep:
                                adb.SetQuestSleepEnabled(adbName, false);
                                break;
                            case SetupStep.Tags.DisablingGuardian:
                                adb.SetQuestGuardianEnabled(adbName, false);
                                break;
                            case SetupStep.Tags.SettingEnvironment:
                                adb.SetElviriaEnvironment(adbName, backendEnvironment);
                                break;
                            case SetupStep.Tags.CleaningUpDependencies:
                                // More than one dependency file stands in as hasLauncher, the same
                                // value the failure path passes.
                                CleanUpDependencies(adbName, dependencyFiles.Length > 1);
                                break;
                            case SetupStep.Tags.InstallingDependency:
                                InstallApp(adbName, ((SetupStep.InstallingDependency)currentStep).Item);
                                break;
                            case SetupStep.Tags.SettingDeviceOwner:
                                SetDeviceOwner(adbName, deviceModel);
                                break;
                            case SetupStep.Tags.SettingRefreshToken:
                                StoreRefreshToken(adbName, refreshToken, 10);
                                break;
                            case SetupStep.Tags.InstallingApplication:
                                InstallApp(adbName, ((SetupStep.InstallingApplication)currentStep).Item);
                                break;
                            case SetupStep.Tags.InstallingFile:
                                AddFile(adbName, ((SetupStep.InstallingFile)currentStep).Item);
                                break;
                            case SetupStep.Tags.ConfigureEndpoints:
                                ConfigureEndpoints(adbName, configuredEndpoints);
                                break;
                            case SetupStep.Tags.ConfigureClientSettings:
                                ConfigureClientSettings(adbName, settings);
                                break;
                            case SetupStep.Tags.EnablingSleep:
                                adb.SetQuestSleepEnabled(adbName, true);
                                break;
                            case SetupStep.Tags.EnablingGuardian:
                                adb.SetQuestGuardianEnabled(adbName, true);
                                break;
                            case SetupStep.Tags.Rebooting:
                                adb.RebootDevice(adbName);
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Sleep and guardian are switched back on for any Quest failure, even if the
                    // failure came before they were switched off. Cleanup then runs, and the
                    // original exception is rethrown with its stack.
                    if (deviceModel.Equals(SetupModel.Quest, LanguagePrimitives.GenericEqualityComparer))
                    {
                        adb.SetQuestSleepEnabled(adbName, true);
                        adb.SetQuestGuardianEnabled(adbName, true);
                    }
                    CleanUpDependencies(adbName, dependencyFiles.Length > 1);
                    throw;
                }
            }

            /// <summary>
            /// Sets deviceTitle in the settings JSON when one is given, in place of any title the
            /// JSON already has. The result is then read back as SetupApiTokenAuth;
            /// if that parse fails, auth becomes None and only the JSON is used.
            /// </summary>
            public FSharpOption<Tuple<FSharpOption<SetupApiTokenAuth>, JSON>> SerializeSettings(FSharpOption<DeviceTitle> deviceTitle, FSharpOption<JSON> settings)
            {
                return OptionModule.Map(FSharpFunc<JSON, Tuple<FSharpOption<SetupApiTokenAuth>, JSON>>.FromConverter(json =>
                {
                    // Reads the JSON as an ExpandoObject so that any keys it contains survive the
                    // round trip.
                    IDictionary<string, object> settingsProperties = Json.deserialize<ExpandoObject>(json);

                    if (deviceTitle != null)
                    {
                        // Adds deviceTitle, or overwrites it if the JSON already has one.
                        settingsProperties["deviceTitle"] = deviceTitle.Value.Item;
                    }

                    // The JSON passed on is always this re-serialized form, even when no title was
                    // added.
                    JSON serializedSettings = Json.serialize<IDictionary<string, object>>(settingsProperties);

                    FSharpOption<SetupApiTokenAuth> auth;
                    try
                    {
                        auth = FSharpOption<SetupApiTokenAuth>.Some(Json.deserialize<SetupApiTokenAuth>(serializedSettings));
                    }
                    catch (Exception)
                    {
                        auth = null;
                    }

                    return new Tuple<FSharpOption<SetupApiTokenAuth>, JSON>(auth, serializedSettings);
                }), settings);
            }

            /// <summary>
            /// Explicit IDevice entry point. It has no apps or extra files, always wraps the token
            /// in Some so SettingRefreshToken is planned, and serializes settings without a device
            /// title.
            /// </summary>
            void IDevice.SetUp(AdbName adbName, FSharpList<Dependency> dependencies, BackendEnvironment backendEnvironment, RefreshToken refreshToken, FSharpOption<JSON> settings, FSharpOption<ConfiguredEndpoints> configuredEndpoints, FSharpFunc<SetupProgress, Unit> onProgress)
            {
                SetUp(
                    adbName,
                    ListModule.Map(FSharpFunc<Dependency, FilePath>.FromConverter(dependency => dependency.FilePath), dependencies),
                    FSharpList<FilePath>.Empty,
                    FSharpList<FilePath>.Empty,
                    backendEnvironment,
                    FSharpOption<RefreshToken>.Some(refreshToken),
                    SerializeSettings(null, settings),
                    configuredEndpoints,
                    onProgress);
            }
        }

        /// <summary>
        /// Device setup contract that callers use. DeviceSetup implements SetUp explicitly, and
        /// that implementation forwards to the public SetUp overload.
        /// </summary>
        public interface IDevice
        {
            /// <summary>
            /// Runs a full setup from dependencies, a required refresh token and optional settings
            /// and endpoints, reporting progress through onProgress.
            /// </summary>
            void SetUp(AdbName adbName, FSharpList<Dependency> dependencies, BackendEnvironment backendEnvironment, RefreshToken refreshToken, FSharpOption<JSON> settings, FSharpOption<ConfiguredEndpoints> configuredEndpoints, FSharpFunc<SetupProgress, Unit> onProgress);

            /// <summary>
            /// Variant that gets its setup inputs from a config package file instead of separate
            /// dependency and settings arguments, with an optional device title.
            /// </summary>
            void SetUpWithConfigPackage(AdbName adbName, FSharpOption<DeviceTitle> deviceTitle, BackendEnvironment backendEnvironment, FilePath configPackage, FSharpOption<ConfiguredEndpoints> configuredEndpoints, FSharpFunc<SetupProgress, Unit> onProgress);
        }
    }
}
