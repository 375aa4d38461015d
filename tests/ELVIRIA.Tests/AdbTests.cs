/*
 * Checks the adb wrapper against headsets whose state the Headsets helper keeps as files and logs
 * under its Home folder, and checks the pure parsers in Shared. Each AdbTests test adds headsets
 * with a model, packages, properties or marker files, runs one or more adb calls, then checks the
 * returned values or reads back the files and log the helper keeps. xUnit makes a new class
 * instance per test, so each test gets its own Headsets and disposes it through Dispose.
 * SharedTests needs no headset: it feeds text to the parsers and compares the values that come
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELVIRIA.Setup;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Xunit;
using static ELVIRIA.Core.SharedTypes;
using static ELVIRIA.Setup.Shared;

namespace ELVIRIA.Tests
{
    public class AdbTests : IDisposable
    {
        /// <summary>
        /// A fresh set of headsets for each test; Dispose below releases it when the test ends.
        /// </summary>
        private readonly Headsets headsets = new Headsets();
        /// <summary>
        /// Used as the installed package name, and the tests expect the client's receivers and
        /// activities to be named under it, such as example.portal.client.AdminReceiver.
        /// </summary>
        private const string Client = "example.portal.client";
        /// <summary>
        /// The device-owner receiver; SharedTests checks that it equals the component parsed from
        /// "example.portal.client/.AdminReceiver".
        /// </summary>
        private static readonly ComponentName receiver = Setup.Configuration.DeviceOwner.Receiver.ComponentName;

        public void Dispose() => headsets.Dispose();

        /// <summary>
        /// Builds one key and value pair for the extras of a broadcast or an activity.
        /// </summary>
        private static Tuple<string, string> Extra(string key, string value) => Tuple.Create(key, value);

        [Fact]
        public void ListsConnectedHeadsetsWithTheirStatusAndDetails()
        {
            // Each package entry is "package version".
            headsets.Add("1WMHH000", "Quest 2", packages: new[] { $"{Client} 1.0.0", "com.oculus.vrshell 62.0.0.275.353.5144" });
            File.WriteAllText(headsets.HeadsetFile("1WMHH000", "owner"), $"{Client}/{Client}.AdminReceiver\n");
            File.WriteAllText(headsets.HeadsetFile("1WMHH000", "space"), "1000000\n");
            Directory.CreateDirectory(headsets.HeadsetFile("1WMHH000", "sdcard"));
            // Free space is checked against this file: a 4096-byte file under sdcard.
            File.WriteAllText(headsets.HeadsetFile("1WMHH000", "sdcard/video.mp4"), new string('x', 4096));
            headsets.Add("2BKEY000", "Quest 2", state: "unauthorized");
            headsets.Add("emulator-5554", "sdk_phone");

            var devices = headsets.Adb.GetConnectedDevices().ToList();

            // Only the two headsets come back, in the order they were added; the emulator-5554
            // entry reporting sdk_phone is not listed.
            Assert.Equal(new[] { "1WMHH000", "2BKEY000" }, devices.Select(d => d.AdbName.Item));
            Assert.Equal("Quest 2", devices[0].DeviceDetails);
            var ready = Assert.IsType<DeviceStatus.Status.Ready>(devices[0].Status);
            Assert.Equal(Client, ready.OwnerPackage.Value.Item);
            Assert.Equal("1WMHH000", ready.Serial.Item);
            Assert.Equal("Oculus", ready.Manufacturer);
            Assert.Equal(Abi.AbiType.Arm64V8a, ready.Abi);
            Assert.Equal(new[] { Abi.AbiType.Arm64V8a, Abi.AbiType.ArmeabiV7a }, ready.SupportedAbis);
            // Matches the version given for com.oculus.vrshell in the package list.
            Assert.Equal("62.0.0.275.353.5144", ready.FirmwareVersion.Value);
            // 999996 is the 1000000 written to the space file, less 4, with the 4096-byte file on
            // sdcard.
            Assert.Equal(999996L, ready.AvailableSpace.Value);
            Assert.Equal(1000000L, ready.TotalSpace.Value);
            // An unauthorized headset has no details text, and its status is the shared
            // Unauthorized instance, so no Ready details are read for it.
            Assert.Equal("", devices[1].DeviceDetails);
            Assert.Same(DeviceStatus.Status.Unauthorized, devices[1].Status);
        }

        [Fact]
        public void ReadsModelManufacturerAndVersions()
        {
            var flow = headsets.Add("FLOW0001", "VIVE Flow", props: new Dictionary<string, string>
            {
                ["ro.product.manufacturer"] = "HTC",
                ["ro.product.version"] = "1.98.8888.2",
                ["ro.build.version.release"] = "10",
            });
            var adb = headsets.Adb;
            Assert.Equal("VIVE Flow", adb.GetDeviceModel(flow));
            Assert.Equal("HTC", adb.GetDeviceManufacturer(flow));
            Assert.Equal(new NuGetVersion("1.98.8888.2"), adb.GetViveFlowFirmwareVersion(flow));
            Assert.Equal(new NuGetVersion("10"), adb.GetAndroidVersion(flow));

            var bare = headsets.Add("FLOW0002", "VIVE Flow");
            // A headset without ro.product.version gives firmware version 0 rather than an error.
            Assert.Equal(new NuGetVersion("0"), adb.GetViveFlowFirmwareVersion(bare));
        }

        [Fact]
        public void InstallsUninstallsAndTellsWhatIsInstalled()
        {
            var quest = headsets.Add("Q1", "Quest 2");
            var adb = headsets.Adb;
            Assert.False(adb.IsInstalled(quest, Client));

            // MakeApk builds an apk that declares the given package and version.
            adb.Install(quest, FilePath.NewFilePath(headsets.MakeApk("client.apk", Client, "1.2.0")));
            Assert.True(adb.IsInstalled(quest, Client));
            Assert.Contains($"{Client} 1.2.0", headsets.Read("Q1", "packages"));

            adb.Uninstall(quest, PackageName.NewPackageName(Client));
            Assert.False(adb.IsInstalled(quest, Client));
            // Uninstalling a package that is no longer there is a shell failure.
            Assert.Throws<Adb.ShellCommandException>(() => adb.Uninstall(quest, PackageName.NewPackageName(Client)));
        }

        [Fact]
        public void ADowngradeIsASetupError()
        {
            // Installing 1.9.9 over 2.0.0 is a downgrade, so the install fails with
            // SetupError.Downgrade. Downgrade is a single shared instance, so Assert.Same holds.
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { $"{Client} 2.0.0" });
            var error = Assert.Throws<SetupDeviceException>(() =>
                headsets.Adb.Install(quest, FilePath.NewFilePath(headsets.MakeApk("old.apk", Client, "1.9.9"))));
            Assert.Same(SetupError.Downgrade, error.Error);
        }

        [Fact]
        public void BroadcastsStartsAndCallsTheClient()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { $"{Client} 1.0.0" });
            var adb = headsets.Adb;
            var configure = Setup.Configuration.ConfigureDevice.Receiver.ComponentName;

            adb.Broadcast(quest, configure, Core.Configuration.ConfigureDevice.Intent.SetEndpointsAction, new[] { Extra("GraphQLApi", "https://api.example/") });
            adb.StartActivity(quest, Setup.Configuration.SelfClosingActivity.ComponentName, null, Array.Empty<Tuple<string, string>>());
            adb.StartService(quest, Setup.Configuration.Authentication.SetupAuthenticatorService.ComponentName);
            // CallService returns the text the service answers; the helper also stores the token
            // passed.
            var answer = adb.CallService(quest, Setup.Configuration.Authentication.SetupAuthenticatorService.ComponentName, new[] { "token-1" });

            Assert.Equal("Refresh token set.", answer);
            Assert.Equal("token-1", headsets.Read("Q1", "token"));
            var log = headsets.Read("Q1", "log");
            // The helper logs a broadcast as its component, its action and each extra as
            // key=value.
            Assert.Contains($"broadcast {configure} app.elviria.client.action.SET_ENDPOINTS GraphQLApi=https://api.example/", log);
            Assert.Contains($"activity {Client}/{Client}.SelfClosingActivity", log);
            Assert.Contains($"service {Client}/{Client}.SetupAuthenticatorService", log);
        }

        [Fact]
        public void CallsToAnAppThatIsNotInstalledFail()
        {
            var quest = headsets.Add("Q1", "Quest 2");
            var adb = headsets.Adb;
            // With the client not installed, both the service call and the activity start throw
            // ShellCommandException.
            Assert.Throws<Adb.ShellCommandException>(() =>
                adb.CallService(quest, Setup.Configuration.Authentication.SetupAuthenticatorService.ComponentName, new[] { "token" }));
            Assert.Throws<Adb.ShellCommandException>(() =>
                adb.StartActivity(quest, Setup.Configuration.SelfClosingActivity.ComponentName, null, Array.Empty<Tuple<string, string>>()));
        }

        [Fact]
        public void ReadsAndSetsTheDeviceOwner()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { $"{Client} 1.0.0" });
            var adb = headsets.Adb;
            // No owner gives None, which F# represents as null.
            Assert.Null(adb.GetOwnerAppPackageDetails(quest));

            adb.SetDeviceOwner(quest, SetupModel.Quest, receiver);

            var owner = adb.GetOwnerAppPackageDetails(quest).Value;
            Assert.Equal(receiver, owner.ComponentName);
            Assert.Equal("1.0.0", owner.VersionName.Value.Item);
        }

        [Fact]
        public void ProductionRemovesTheStagingMarkerAndAnAbsentOneIsNoError()
        {
            var quest = headsets.Add("Q1", "Quest 2");
            var adb = headsets.Adb;
            adb.SetElviriaEnvironment(quest, BackendEnvironment.Staging);

            // Setting Production after Staging deletes the marker file, and setting it again with
            // no marker there does not throw.
            adb.SetElviriaEnvironment(quest, BackendEnvironment.Production);
            Assert.False(File.Exists(headsets.HeadsetFile("Q1", "sdcard/.elviria-environment")));
            adb.SetElviriaEnvironment(quest, BackendEnvironment.Production);
        }

        [Fact]
        public void AHeadsetGoneMidCommandIsDisconnected()
        {
            var quest = headsets.Add("Q1", "Quest 2");
            var adb = headsets.Adb;
            // Deleting the headset's folder before the call makes that call throw
            // DeviceDisconnectedException instead of a shell failure.
            Directory.Delete(Path.Combine(headsets.Home, "Q1"), true);
            Assert.Throws<DeviceDisconnectedException>(() => adb.GetDeviceModel(quest));
        }

        [Fact]
        public void ABroadcastThatNoAppTakesFails()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { "com.other.app 1.0" });
            var component = ComponentName.Create("com.missing.app/.Receiver");
            var error = Assert.Throws<Adb.ShellCommandException>(() =>
                headsets.Adb.Broadcast(quest, component, Core.Configuration.SetupDevice.Intent.ConfigureDeviceAction, Array.Empty<Tuple<string, string>>()));
            // The failure message must carry the broadcast's result=0.
            Assert.Contains("result=0", error.Message);
        }

        [Fact]
        public void SeveralUsersRefuseTheDeviceOwner()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { $"{Client} 1.0.0" });
            // A users marker makes SetDeviceOwner fail with SetupError.Users instead of retrying.
            headsets.Touch("Q1", "users");
            var error = Assert.Throws<SetupDeviceException>(() => headsets.Adb.SetDeviceOwner(quest, SetupModel.Quest, receiver));
            Assert.Same(SetupError.Users, error.Error);
        }

        [Fact]
        public void AccountsOnAQuestAreRemovedAndTheOwnerSetOnRetry()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { $"{Client} 1.0.0", "com.oculus.vrshell 62.0.0.275.353.5144" });
            // On a Quest the accounts are removed and the owner is set on the retry, so the marker
            // is gone and the owner file holds the receiver.
            headsets.Touch("Q1", "accounts");

            headsets.Adb.SetDeviceOwner(quest, SetupModel.Quest, receiver);

            Assert.False(File.Exists(headsets.HeadsetFile("Q1", "accounts")));
            Assert.Equal($"{Client}/{Client}.AdminReceiver\n", headsets.Read("Q1", "owner"));
        }

        [Fact]
        public void AccountsOnAFocus3AreRetriedWithTheLauncherDisabledThenReEnabled()
        {
            const string launcher = "com.htc.vrs.launcher";
            var focus = headsets.Add("F1", "VIVE Focus 3", packages: new[] { $"{Client} 1.0.0", $"{launcher} 3.0.0" });
            // Here the accounts file names the launcher, and the log must show disable-user, then
            // enable, then keyevent 3, in that order.
            File.WriteAllText(headsets.HeadsetFile("F1", "accounts"), launcher);

            headsets.Adb.SetDeviceOwner(focus, SetupModel.ViveFocus3, receiver);

            Assert.Equal($"{Client}/{Client}.AdminReceiver\n", headsets.Read("F1", "owner"));
            Assert.Equal($"disable-user {launcher}\nenable {launcher}\nkeyevent 3\n", headsets.Read("F1", "log"));

            var kept = headsets.Add("F2", "VIVE Focus 3", packages: new[] { $"{Client} 1.0.0", $"{launcher} 3.0.0" });
            // Unlike F1, F2's accounts file does not name the launcher, and the retry still ends
            // in a shell failure.
            headsets.Touch("F2", "accounts");
            Assert.Throws<Adb.ShellCommandException>(() => headsets.Adb.SetDeviceOwner(kept, SetupModel.ViveFocus3, receiver));
        }

        [Fact]
        public void AccountsOnAnotherModelAreASetupError()
        {
            var pico = headsets.Add("P1", "Pico Neo 3", packages: new[] { $"{Client} 1.0.0" });
            headsets.Touch("P1", "accounts");
            // "Pico Neo 3" maps to Other, so accounts give SetupError.Accounts, and the accounts
            // file is left in place.
            var error = Assert.Throws<SetupDeviceException>(() => headsets.Adb.SetDeviceOwner(pico, SetupModel.FromString("Pico Neo 3"), receiver));
            Assert.Same(SetupError.Accounts, error.Error);
            Assert.True(File.Exists(headsets.HeadsetFile("P1", "accounts")));
        }
    }

    public class SharedTests
    {
        /// <summary>
        /// "Oculus_Quest" matches only after the underscore becomes a space.
        /// </summary>
        [Theory]
        [InlineData("Oculus_Quest", SetupModel.Tags.Quest)]
        [InlineData("VIVE Focus 3", SetupModel.Tags.ViveFocus3)]
        [InlineData("VIVE XR Series", SetupModel.Tags.ViveXrElite)]
        [InlineData("VIVE Flow", SetupModel.Tags.ViveFlow)]
        [InlineData("Magic Leap 2", SetupModel.Tags.MagicLeap)]
        [InlineData("Pico Neo 3", SetupModel.Tags.Other)]
        public void SetupModelReadsTheReportedModel(string model, int tag)
        {
            Assert.Equal(tag, SetupModel.FromString(model).Tag);
        }

        [Fact]
        public void AbiParseReadsAndroidNames()
        {
            // Abi.parse returns the shared instance, so Assert.Same holds; an unknown name throws.
            Assert.Same(Abi.AbiType.X86_64, Abi.parse("x86_64"));
            Assert.Throws<ArgumentException>(() => Abi.parse("mips"));
        }

        [Fact]
        public void FirmwareVersionsAreSanitizedForSystemVersion()
        {
            // Six dotted numbers keep the first four, "-beta" is dropped after 1.98, and text that
            // does not start with a digit gives None.
            Assert.Equal(new Version(62, 0, 0, 275), SystemVersion.tryParse("62.0.0.275.353.5144").Value);
            Assert.Equal(new Version(1, 98), SystemVersion.tryParse("1.98-beta").Value);
            Assert.Null(SystemVersion.tryParse("SQ3A.220605"));
        }

        [Fact]
        public void AComponentNameWithAShortClassIsRelativeToItsPackage()
        {
            // The short ".AdminReceiver" form parses to the same component as the device-owner
            // receiver and prints in full.
            var component = ComponentName.Create("example.portal.client/.AdminReceiver");
            Assert.Equal(Setup.Configuration.DeviceOwner.Receiver.ComponentName, component);
            Assert.Equal("example.portal.client/example.portal.client.AdminReceiver", component.ToString());
            Assert.Equal("com.other/com.other.Main", ComponentName.Create("com.other/com.other.Main").ToString());
        }
    }
}
