/*
 * Tests the device setup services working together on one data folder under the Headsets fixture.
 * The tests cover setting up headsets, dependency APKs, configuration packages and building the
 * list of setup steps. The constructor creates the file helper and the config package service on
 * that folder. It then passes both, with the fixture's logger and tool, into Device.DeviceSetup,
 * so every test works on shared, inspectable state. Tests put APKs and zips on disk through the
 * fixture and then check what the fake headset recorded, such as packages, properties, files and
 * log lines, by reading it back with headsets.Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using ELVIRIA.Setup;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Xunit;
using static ELVIRIA.Core.SharedTypes;
using static ELVIRIA.Setup.Shared;

namespace ELVIRIA.Tests
{
    /// <summary>The setup parts as the program joins them, on one data folder and the adb stand-in.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// The package names of the two dependencies. They match the portal names checked in
        /// ConfigurationTests.
        /// </summary>
        private const string Client = "example.portal.client";
        private const string Launcher = "example.portal.launcher";
        /// <summary>
        /// Disposed in Dispose, which also covers the data folder, because that folder is created
        /// under the fixture's root.
        /// </summary>
        private readonly Headsets headsets = new Headsets();
        private readonly DirectoryInfo data;
        private readonly FileHelper.IFileHelper fileHelper;
        private readonly ConfigPackage.IConfigPackage configPackage;
        /// <summary>
        /// Shares the logger, file helper, config package and tool with the other services, so
        /// setup sees the same data folder that the tests fill.
        /// </summary>
        private readonly Device.DeviceSetup setup;

        public DeviceTests()
        {
            data = headsets.Root.CreateSubdirectory("data");
            fileHelper = new FileHelper.DefaultFileHelper(data);
            configPackage = new ConfigPackage.DefaultConfigPackage(data, headsets.Logger);
            setup = new Device.DeviceSetup(headsets.Logger, fileHelper, configPackage, headsets.Adb);
        }

        public void Dispose() => headsets.Dispose();

        /// <summary>
        /// Builds a new service on each access, so every listing reads the Dependencies folder as
        /// it is at that moment.
        /// </summary>
        private Dependencies.IDependencies DependenciesService => new Dependencies.DependenciesService(headsets.Logger, fileHelper);

        private void AddDependencies()
        {
            // Dependency files are named channel id, "-_-", version, ".apk". The listing test
            // shows that names without exactly this pattern are ignored.
            headsets.MakeApk($"data/Dependencies/contentChannelId-M1A5-_-2.1.0.apk", Client, "2.1.0", 3000);
            headsets.MakeApk($"data/Dependencies/contentChannelId-N3v3-_-1.4.0.apk", Launcher, "1.4.0", 1000);
        }

        /// <summary>
        /// Turns a list into the progress callback the setup methods take, keeping every report in
        /// order.
        /// </summary>
        private static FSharpFunc<SetupProgress, Unit> Collect(List<SetupProgress> reports) =>
            FuncConvert.FromAction<SetupProgress>(reports.Add);

        /// <summary>A configuration package: a top folder with settings, an app and a file.</summary>
        private FilePath MakePackage(params (string Name, string Content)[] entries)
        {
            // The zip is always package.zip in the fixture root. Create mode needs a new file, so
            // each test builds at most one package.
            var path = Path.Combine(headsets.Root.FullName, "package.zip");
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, content) in entries)
            {
                // For an APK entry, the text is used as a package name: a real APK with version
                // 3.0.0 is built and stored under the entry's name.
                if (name.EndsWith(".apk"))
                    archive.CreateEntryFromFile(headsets.MakeApk("made.apk", content, "3.0.0"), name);
                else
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write(content);
            }
            return FilePath.NewFilePath(path);
        }

        /// <summary>
        /// A top folder holding settings, one app and one file whose folder name contains a space.
        /// </summary>
        private static readonly (string, string)[] packageEntries =
        {
            ("Classroom/settings.json", "{\"volume\":7}"),
            ("Classroom/Apps/quiz.apk", "com.example.quiz"),
            ("Classroom/Files/Week 1/intro.mp4", "not really a video"),
        };

        [Fact]
        public void SetsAQuestUp()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { "com.oculus.vrshell 62.0.0.275" });
            AddDependencies();
            var reports = new List<SetupProgress>();
            // Only the GraphQL API and the login authority are set, and the other two endpoints
            // are None.
            var endpoints = new ConfiguredEndpoints(FSharpOption<string>.Some("https://api.example/graphql"), null, null, FSharpOption<string>.Some("https://login.example/"));

            ((Device.IDevice)setup).SetUp(quest, DependenciesService.GetDownloadedDependencies(), BackendEnvironment.Staging,
                RefreshToken.NewRefreshToken("refresh-1"), FSharpOption<JSON>.Some(JSON.NewJSON("{\"volume\":5}")), FSharpOption<ConfiguredEndpoints>.Some(endpoints), Collect(reports));

            // Each step is compared by the first word of its text, because some steps carry data.
            // The dependency step appears twice, once for each APK.
            Assert.Equal(
                new[] { "DisablingSleep", "DisablingGuardian", "SettingEnvironment", "InstallingDependency", "InstallingDependency", "SettingDeviceOwner",
                        "ConfigureEndpoints", "SettingRefreshToken", "ConfigureClientSettings", "EnablingSleep", "EnablingGuardian" },
                reports.Select(r => r.Step.ToString().Split(' ')[0]));
            // Indexes run 0 to 10 with no gaps, and every report carries the weights of all 11
            // steps.
            Assert.Equal(Enumerable.Range(0, 11), reports.Select(r => r.CurrentIndex));
            Assert.Equal(11, reports[0].Weights.Length);
            Assert.Contains($"{Client} 2.1.0", headsets.Read("Q1", "packages"));
            Assert.Contains($"{Launcher} 1.4.0", headsets.Read("Q1", "packages"));
            // The device owner is stored as the package, a slash, then the receiver class.
            Assert.Equal($"{Client}/{Client}.AdminReceiver\n", headsets.Read("Q1", "owner"));
            Assert.Equal("refresh-1", headsets.Read("Q1", "token"));
            Assert.Equal("{\"volume\":5}", headsets.Read("Q1", "sdcard/Setup/settings.json"));
            // The staging environment is written to a file on the shared storage.
            Assert.Equal("staging\n", headsets.Read("Q1", "sdcard/.elviria-environment"));
            // Sleep and the boundary system are turned back on by the final steps, and these
            // values show the restored state.
            Assert.Equal("false\n", headsets.Read("Q1", "stayon"));
            Assert.Contains("debug.oculus.guardian_pause=0", headsets.Read("Q1", "props"));
            var log = headsets.Read("Q1", "log");
            // Only the endpoints that were supplied appear in the SET_ENDPOINTS broadcast.
            Assert.Contains("SET_ENDPOINTS GraphQLApi=https://api.example/graphql UserAuthAuthority=https://login.example/", log);
            Assert.Contains("CONFIGURE_DEVICE ClientSettingsFile=/sdcard/Setup/settings.json", log);
            Assert.Contains($"{Client} MANAGE_EXTERNAL_STORAGE allow", headsets.Read("Q1", "appops"));
        }

        [Fact]
        public void SetsAHeadsetUpFromAConfigurationPackage()
        {
            var pico = headsets.Add("P1", "Pico Neo 3");
            AddDependencies();
            var reports = new List<SetupProgress>();

            ((Device.IDevice)setup).SetUpWithConfigPackage(pico, FSharpOption<DeviceTitle>.Some(DeviceTitle.NewDeviceTitle("Room 4")),
                BackendEnvironment.Production, MakePackage(packageEntries), null, Collect(reports));

            Assert.Contains("com.example.quiz 3.0.0", headsets.Read("P1", "packages"));
            // A file from the package keeps its path below the top folder, including the space in
            // "Week 1".
            Assert.Equal("not really a video", headsets.Read("P1", "sdcard/Files/Week 1/intro.mp4"));
            using var settings = JsonDocument.Parse(headsets.Read("P1", "sdcard/Setup/settings.json"));
            Assert.Equal(7, settings.RootElement.GetProperty("volume").GetInt32());
            // The settings come from the package's settings.json, with the device title added.
            Assert.Equal("Room 4", settings.RootElement.GetProperty("deviceTitle").GetString());
            // Without a refresh token, the token step is left out entirely.
            Assert.DoesNotContain(reports, r => r.Step.Tag == SetupStep.Tags.SettingRefreshToken);
            // The package app is installed as an application step, not as a dependency.
            Assert.Equal(SetupStep.Tags.InstallingApplication, reports.Single(r => r.Step.ToString().Contains("quiz.apk")).Step.Tag);
        }

        [Fact]
        public void ListsAndDownloadsDependencies()
        {
            AddDependencies();
            // One file has no separator and the other has two, so neither name fits the pattern
            // and neither is listed.
            headsets.MakeApk("data/Dependencies/unsplit.apk", "com.unsplit", "1.0");
            headsets.MakeApk("data/Dependencies/a-_-b-_-1.0.apk", "com.three", "1.0");
            var service = DependenciesService;

            var listed = service.GetDownloadedDependencies().OrderBy(d => d.ChannelId.Item).ToList();
            Assert.Equal(new[] { "contentChannelId-M1A5", "contentChannelId-N3v3" }, listed.Select(d => d.ChannelId.Item));
            Assert.Equal(new NuGetVersion("2.1.0"), listed[0].Version);

            // A local server that answers with 200000 bytes.
            using var server = new LoopbackServer(Encoding.UTF8.GetBytes(new string('z', 200000)));
            var progress = new List<double>();
            service.DownloadDependency(ApiId.NewApiId("contentChannelId-X"), new NuGetVersion("1.0.1"), new Uri(server.Prefix + "client.apk"),
                FuncConvert.FromAction<Percentage>(p => progress.Add(p.Item)));

            // The download is stored under the same channel-version naming pattern, with the full
            // length.
            Assert.Equal(200000, new FileInfo(Path.Combine(data.FullName, "Dependencies", "contentChannelId-X-_-1.0.1.apk")).Length);
            // Progress starts at exactly 0 and ends at 100, compared to 6 decimal places.
            Assert.Equal(0.0, progress.First());
            Assert.Equal(100.0, progress.Last(), 6);
            Assert.Contains(service.GetDownloadedDependencies(), d => d.ChannelId.Item == "contentChannelId-X");
        }

        [Fact]
        public void ExtractsReadsAndDeletesAConfigurationPackage()
        {
            var package = MakePackage(packageEntries);

            // Reading the metadata leaves no extracted folder behind. App and file paths are
            // relative to the top folder.
            var metadata = configPackage.GetConfigurationPackageMetadata(package);
            Assert.False(Directory.Exists(Path.Combine(data.FullName, "ConfigPackage")));
            Assert.Equal("{\"volume\":7}", metadata.Settings.Value.Item);
            Assert.Equal(new[] { "Apps/quiz.apk" }, metadata.Apps);
            Assert.Equal(new[] { "Files/Week 1/intro.mp4" }, metadata.Files);

            configPackage.ExtractConfigurationPackage(package);
            // Opening the zip with FileShare.None only works if extraction closed it.
            using (File.Open(package.Item, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            var extracted = configPackage.GetConfigurationPackage(package);
            Assert.Equal(2, extracted.Files.Length);
            // Maps an extracted file back to its path relative to the top folder.
            Assert.Equal("Files/Week 1/intro.mp4", configPackage.GetExtractedFilePath(extracted.Files.Single(f => f.Item.EndsWith(".mp4"))));

            configPackage.Delete();
            Assert.False(Directory.Exists(Path.Combine(data.FullName, "ConfigPackage")));
            // A second Delete on a folder that is already gone must not throw.
            configPackage.Delete();
        }

        [Fact]
        public void APackageEntryThatLeavesItsFolderIsRefused()
        {
            // The second entry climbs two levels, out of the package folder.
            var package = MakePackage(("Classroom/settings.json", "{}"), ("../../outside.txt", "x"));
            // The bad entry causes InvalidDataException, and afterwards the zip must not be held
            // open.
            Assert.Throws<InvalidDataException>(() => configPackage.ExtractConfigurationPackage(package));
            using (File.Open(package.Item, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            // Even the valid settings entry is not left extracted, and nothing is written outside.
            Assert.False(File.Exists(Path.Combine(data.FullName, "ConfigPackage", "Classroom", "settings.json")));
            Assert.False(File.Exists(Path.Combine(headsets.Root.FullName, "outside.txt")));
        }

        [Fact]
        public void NoDependenciesIsRefusedBeforeTheHeadsetIsAsked()
        {
            var gone = AdbName.NewAdbName("NOT-CONNECTED");
            // The headset name is not connected, so getting DependenciesNotFound shows the
            // dependency check runs before the headset is asked anything.
            var error = Assert.Throws<SetupDeviceException>(() => setup.GetDeviceSetupSteps(gone, SetupModel.Quest, null, null,
                FSharpList<FileInfo>.Empty, FSharpList<FileInfo>.Empty, FSharpList<FileInfo>.Empty, null));
            Assert.Same(SetupError.DependenciesNotFound, error.Error);
        }

        [Fact]
        public void AFailingStepOnAQuestRestoresTheHeadsetAndRethrows()
        {
            var quest = headsets.Add("Q1", "Quest 2");
            // Touching the "users" entry on the fake headset leads to the Users error that the
            // setup rethrows.
            headsets.Touch("Q1", "users");
            AddDependencies();

            var error = Assert.Throws<SetupDeviceException>(() => ((Device.IDevice)setup).SetUp(quest, DependenciesService.GetDownloadedDependencies(),
                BackendEnvironment.Production, RefreshToken.NewRefreshToken("t"), null, null, Collect(new List<SetupProgress>())));

            Assert.Same(SetupError.Users, error.Error);
            // After the failure, sleep and the boundary setting are restored, and neither
            // dependency package is left installed.
            Assert.Equal("false\n", headsets.Read("Q1", "stayon"));
            Assert.Contains("debug.oculus.guardian_pause=0", headsets.Read("Q1", "props"));
            Assert.DoesNotContain(Client, headsets.Read("Q1", "packages"));
            Assert.DoesNotContain(Launcher, headsets.Read("Q1", "packages"));
        }

        [Fact]
        public void AnInstalledClientAddsTheCleanUpStep()
        {
            var quest = headsets.Add("Q1", "Quest 2", packages: new[] { $"{Client} 1.0.0" });
            // The client is already installed at 1.0.0 and version 2.0 APKs are offered.
            var dependencies = ListModule.OfSeq(new[] { new FileInfo(headsets.MakeApk("a.apk", Client, "2.0")), new FileInfo(headsets.MakeApk("b.apk", Launcher, "2.0")) });
            var steps = setup.GetDeviceSetupSteps(quest, SetupModel.Quest, null, null, dependencies, FSharpList<FileInfo>.Empty, FSharpList<FileInfo>.Empty, null);
            // An existing client adds a clean-up step, with weight 50.
            Assert.Equal(50L, steps.Single(s => s.SetupStep.Equals(SetupStep.CleaningUpDependencies)).Weight);
        }

        [Theory]
        [InlineData("1.98.8888.00", true)]
        [InlineData("1.98.8888.02", false)]
        public void AViveFlowBelowTheFixedFirmwareIsRebooted(string firmware, bool rebooted)
        {
            var flow = headsets.Add("F1", "VIVE Flow", props: new Dictionary<string, string> { ["ro.product.version"] = firmware });
            var dependencies = ListModule.OfSeq(new[] { new FileInfo(headsets.MakeApk("a.apk", Client, "2.0")) });
            var steps = setup.GetDeviceSetupSteps(flow, SetupModel.ViveFlow, null, null, dependencies, FSharpList<FileInfo>.Empty, FSharpList<FileInfo>.Empty, null);
            Assert.Equal(rebooted, steps.Any(s => s.SetupStep.Equals(SetupStep.Rebooting)));
        }

        [Fact]
        public void SerializeSettingsReadsTheAuthWhereTheSettingsHaveIt()
        {
            // The auth pair is taken from the apiTokenId and apiToken properties of the settings.
            var withAuth = setup.SerializeSettings(null, FSharpOption<JSON>.Some(JSON.NewJSON("{\"apiTokenId\":\"id-1\",\"apiToken\":\"secret\",\"volume\":3}")));
            Assert.Equal(new SetupApiTokenAuth("id-1", "secret"), withAuth.Value.Item1.Value);

            var withoutAuth = setup.SerializeSettings(FSharpOption<DeviceTitle>.Some(DeviceTitle.NewDeviceTitle("Desk 1")), FSharpOption<JSON>.Some(JSON.NewJSON("{\"volume\":3}")));
            // Settings without those properties give no auth.
            Assert.Null(withoutAuth.Value.Item1);
            // The device title is added as the last property of the object.
            Assert.Equal("{\"volume\":3,\"deviceTitle\":\"Desk 1\"}", withoutAuth.Value.Item2.Item);
            // With no title and no settings the result is None.
            Assert.Null(setup.SerializeSettings(null, null));
        }
    }
}
