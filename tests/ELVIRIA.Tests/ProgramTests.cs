/*
 * Tests the program entry point and the self-update service. EntryPointTests point XDG_DATA_HOME
 * at a per-test temp folder and feed console input and error through RunMain before calling
 * EntryPoint.Main. Dispose restores the variable and the standard streams. SelfUpdateTests wire a
 * SelfUpdateService to a Headsets folder, its adb client and logger, and a file helper rooted at a
 * data folder. The update callback records each path it receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ELVIRIA.Setup;
using Foundation;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using SpiderEye;
using SpiderEye.Bridge;
using Xunit;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Tests
{
    /// <summary>The program's start and window, through Main and the SpiderEye stand-in.</summary>
    public class EntryPointTests : IDisposable
    {
        private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("elviria-program-");
        /// <summary>
        /// Saved so Dispose can restore it; if it was unset this is null, and setting null removes
        /// the variable again.
        /// </summary>
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public EntryPointTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder.FullName, "data"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            // RunMain swapped in string readers and writers, so the real standard streams are
            // reopened for later tests.
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            folder.Delete(true);
        }

        private string Frontend()
        {
            var frontend = folder.CreateSubdirectory("front end");
            File.WriteAllText(Path.Combine(frontend.FullName, "index.html"), "<html>setup</html>");
            File.WriteAllText(Path.Combine(frontend.FullName, "app.js"), "console.log('setup');");
            return new Uri(frontend.FullName + "/").ToString();
        }

        private static int RunMain(string input, StringWriter error, params string[] args)
        {
            // Each line of input reaches Main through stdin; "close\n", for example, drives the
            // window close.
            Console.SetIn(new StringReader(input));
            Console.SetError(error);
            return EntryPoint.Main(args);
        }

        [Fact]
        public void MainRefusesAFrontendThatIsNotAnAbsoluteUri()
        {
            // A relative path is not an absolute URI, so Main throws a plain Exception before any
            // window work.
            var error = Assert.Throws<Exception>(() => EntryPoint.Main(new[] { "--frontend", "some/folder" }));
            Assert.Equal("Command line argument '--frontend' is specified, but its value 'some/folder' is not an absolute URI.", error.Message);
        }

        [Fact]
        public void TheContentProviderServesTheFrontendFolder()
        {
            Assert.Equal(0, RunMain("", new StringWriter(), "--frontend", Frontend()));
            // Requests to the spidereye.local host must resolve to files in the frontend folder;
            // Result blocks until the stream is ready.
            using var reader = new StreamReader(Application.ContentProvider.GetStreamAsync(new Uri("http://spidereye.local/app.js")).Result);
            Assert.Equal("console.log('setup');", reader.ReadToEnd());
        }

        [Fact]
        public void ClosingAsksThePageAndDeletesTheExtractedPackage()
        {
            // The extracted package folder is created first, so the final assertion proves closing
            // removed it.
            var data = EntryPoint.Paths.getAppSubdirectory(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User);
            var extracted = Directory.CreateDirectory(Path.Combine(data.FullName, "ConfigPackage", "Classroom"));
            var error = new StringWriter();

            // Staging is passed as the environment; the error stream must record that the page was
            // asked whether closing is allowed.
            Assert.Equal(0, RunMain("close\n", error, "--frontend", Frontend(), "--environment", "Staging"));

            Assert.Contains("Bridge call 'isWindowCloseAllowed' asked of the page.", error.ToString());
            Assert.False(Directory.Exists(Path.Combine(data.FullName, "ConfigPackage")));
        }

        /// <summary>
        /// Record equality compares all three members, which the last assertion relies on.
        /// </summary>
        public sealed record Payload(NuGetVersion Version, FSharpOption<string> Title, FSharpResult<int, string> Result);

        [Fact]
        public void TheJsonConverterReadsTheBridgeThroughTheCoreOptions()
        {
            // The converter is a non-public nested type, so it is found and built through
            // reflection.
            var type = typeof(EntryPoint).GetNestedType("JsonConverter", BindingFlags.NonPublic);
            var converter = (IJsonConverter)Activator.CreateInstance(type, nonPublic: true);
            // A JSON null becomes an F# None, which is null in C#, and the Result is encoded by
            // its case name and resultValue.
            const string json = "{\"version\":\"2.0.0-rc.1\",\"title\":null,\"result\":{\"case\":\"Ok\",\"resultValue\":4}}";

            var payload = converter.Deserialize<Payload>(json);
            Assert.Equal(new NuGetVersion("2.0.0-rc.1"), payload.Version);
            Assert.Null(payload.Title);
            Assert.Equal(4, payload.Result.ResultValue);
            // The non-generic overload must produce a record equal to the generic one.
            Assert.Equal(payload, converter.Deserialize(json, typeof(Payload)));
        }
    }

    public class SelfUpdateTests : IDisposable
    {
        private readonly Headsets headsets = new Headsets();
        private readonly DirectoryInfo data;
        private readonly List<FilePath> updated = new List<FilePath>();
        private readonly SelfUpdate.ISelfUpdate selfUpdate;

        public SelfUpdateTests()
        {
            data = headsets.Root.CreateSubdirectory("data");
            selfUpdate = new SelfUpdate.SelfUpdateService(
                FuncConvert.FromAction<FilePath>(path =>
                {
                    // Runs inside the update callback, so it proves a kill-server call was already
                    // logged before the update began. If adb was never called, the Calls file is
                    // missing and the read throws.
                    Assert.Contains("kill-server", File.ReadAllText(headsets.Calls));
                    updated.Add(path);
                }),
                headsets.Logger,
                new FileHelper.DefaultFileHelper(data),
                headsets.Adb,
                new SelfUpdate.LocalConfiguration(".zip", Core.Configuration.GraphQL.ContentChannelApiIds.Setup.MacZipForSelfUpdate));
        }

        public void Dispose() => headsets.Dispose();

        private string UpdateFile(string name) => Path.Combine(data.FullName, "Updates", name);

        [Fact]
        public void PicksTheNewestVersionAboveTheCurrentOne()
        {
            Directory.CreateDirectory(Path.Combine(data.FullName, "Updates"));
            // Only the .zip names that parse as versions can win. 1.2.1-beta is above 1.2.0 but
            // below 1.2.1, which is why the second query finds nothing.
            foreach (var name in new[] { "1.0.0.zip", "1.2.0.zip", "1.1.0.zip", "setup-9.0.zip", "0.9.zip", "3.0.0.exe", "1.2.1-beta.zip" })
                File.WriteAllText(UpdateFile(name), "");

            Assert.Equal(UpdateFile("1.2.1-beta.zip"), selfUpdate.GetNewVersionFilePath(new NuGetVersion("1.0.0")).Value.Item);
            Assert.Null(selfUpdate.GetNewVersionFilePath(new NuGetVersion("1.2.1")));
        }

        [Fact]
        public void DownloadsAnUpdateThatIsThenPending()
        {
            using var server = new LoopbackServer(Encoding.UTF8.GetBytes("zip bytes"));
            var progress = new List<double>();

            // The last URL segment ends in 1.3.0, and the download must be saved as 1.3.0.zip in
            // the Updates folder.
            selfUpdate.DownloadUpdate(new Uri(server.Prefix + "ELVIRIA%20Setup%20-%201.3.0"), FuncConvert.FromAction<Percentage>(p => progress.Add(p.Item)));

            Assert.Equal("zip bytes", File.ReadAllText(UpdateFile("1.3.0.zip")));
            // The final progress report must be 100, compared to 6 decimal places.
            Assert.Equal(100.0, progress[^1], 6);
            // An update is pending only when the downloaded version is above the current one, so
            // 1.3.0 is not pending for 1.3.0.
            Assert.True(selfUpdate.IsUpdatePending(new NuGetVersion("1.2.0")));
            Assert.False(selfUpdate.IsUpdatePending(new NuGetVersion("1.3.0")));
        }

        [Fact]
        public void UpdateStopsAdbBeforeItRunsTheUpdate()
        {
            var update = FilePath.NewFilePath(UpdateFile("1.3.0.zip"));
            // The update file is never created here; the test checks only that the callback got
            // this exact path, once.
            selfUpdate.Update(update);
            Assert.Equal(new[] { update }, updated);
        }
    }
}
