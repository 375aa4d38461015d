/*
 * Tests the core helpers by calling each one directly and checking its output. The helpers covered
 * are JSON reading and writing, safe zip extraction with progress, stream copying, masking of
 * request logs, exception filters, enum checks, configuration values and Elmish commands. Each
 * test class stands alone. Only ArchiveExtractionTests keeps state: a temporary folder that is
 * created when an instance is built and deleted in Dispose. The F# async values are run to
 * completion with FSharpAsync.RunSynchronously, so each assertion sees the finished work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ELVIRIA.Core;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using NuGet.Versioning;
using Xunit;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Tests
{
    public class JsonTests
    {
        /// <summary>
        /// Holds one member of each kind the JSON converters must handle: a NuGet version, a
        /// FileInfo, a checksum, an F# result, and an F# option once as None (null in C#) and once
        /// as Some.
        /// </summary>
        public sealed record Sample(NuGetVersion Version, FileInfo File, Sha512 Checksum, FSharpResult<int, string> Result, FSharpOption<string> Missing, FSharpOption<string> Present);

        [Fact]
        public void ValuesRoundTripThroughTheDefaultOptions()
        {
            // The version has a prerelease label, so the test checks that the full string is kept
            // and not just the numeric part.
            var sample = new Sample(new NuGetVersion("1.2.3-beta.1"), new FileInfo("some/file.txt"), Sha512.NewSha512("ab"),
                FSharpResult<int, string>.NewError("bad"), null, FSharpOption<string>.Some("here"));
            var json = Json.serialize(sample);
            using (var document = JsonDocument.Parse(json.Item))
            {
                var root = document.RootElement;
                Assert.Equal("1.2.3-beta.1", root.GetProperty("version").GetString());
                // The file is written as its absolute path, so the expected value goes through
                // Path.GetFullPath on the same relative name.
                Assert.Equal(Path.GetFullPath("some/file.txt"), root.GetProperty("file").GetString());
                // An F# result is written as an object whose "case" property names the union case,
                // here "Error".
                Assert.Equal("Error", root.GetProperty("result").GetProperty("case").GetString());
                // Some("here") is written as the bare string, not wrapped in an object.
                Assert.Equal("here", root.GetProperty("present").GetString());
            }

            // Reading the text back must rebuild equal values, and the None member must come back
            // as null again.
            var back = Json.deserialize<Sample>(json);
            Assert.Equal(sample.Version, back.Version);
            Assert.Equal(sample.File.FullName, back.File.FullName);
            Assert.Equal(sample.Checksum, back.Checksum);
            Assert.Equal(sample.Result, back.Result);
            Assert.Null(back.Missing);
            Assert.Equal("here", back.Present.Value);
        }

        [Fact]
        public void Sha512SpellingsReadAsOneChecksum()
        {
            // Two spellings of the same bytes, one uppercase with dashes and one lowercase
            // without, must read to equal values.
            var upper = Json.deserialize<Sha512>(JSON.NewJSON("\"AB-CD-EF\""));
            var lower = Json.deserialize<Sha512>(JSON.NewJSON("\"abcdef\""));
            Assert.Equal(lower, upper);
            // The stored form drops the dashes and is lowercase, which is what makes the two reads
            // compare equal.
            Assert.Equal("abcdef", upper.Item);
        }

        [Fact]
        public void AnEmptyObjectGivesTheDefault()
        {
            // A JSON object with none of the record's properties reads as null rather than a
            // half-filled record.
            Assert.Null(Json.deserialize<Sample>(JSON.NewJSON("{}")));
        }

        [Fact]
        public void ExceptionsWithDataAndSeveralInnerExceptionsAreValidJson()
        {
            // An exception with an entry in its Data dictionary, placed inside an aggregate that
            // has a second inner exception.
            var withData = new InvalidOperationException("outer");
            withData.Data["key"] = "value";
            var aggregate = new AggregateException("several", withData, new Exception("second"));

            var json = Json.serialize<Exception>(aggregate);
            using var document = JsonDocument.Parse(json.Item);
            // With two inner exceptions, the aggregate keeps an "innerExceptions" array instead of
            // being unwrapped.
            var inner = document.RootElement.GetProperty("innerExceptions");
            Assert.Equal(2, inner.GetArrayLength());
            Assert.Equal(typeof(InvalidOperationException).FullName, inner[0].GetProperty("type").GetString());
            // Data entries are written as an object keyed by the dictionary key.
            Assert.Equal("value", inner[0].GetProperty("data").GetProperty("key").GetString());
        }

        [Fact]
        public void AnAggregateOfOneIsWrittenAsItsInnerException()
        {
            // An aggregate holding exactly one exception is written as that inner exception, so
            // the root "type" names ArgumentException.
            var json = Json.serialize<Exception>(new AggregateException(new ArgumentException("only")));
            using var document = JsonDocument.Parse(json.Item);
            Assert.Equal(typeof(ArgumentException).FullName, document.RootElement.GetProperty("type").GetString());
        }
    }

    public class ArchiveExtractionTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own new temporary folder, and Dispose removes it with everything in
        /// it.
        /// </summary>
        private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("elviria-archive-");

        public void Dispose() => folder.Delete(true);

        /// <summary>
        /// Writes a zip in the test folder, with one entry per name and text pair. A name ending in
        /// "/" makes a directory entry.
        /// </summary>
        private FileInfo MakeArchive(params (string Name, string Content)[] entries)
        {
            var path = Path.Combine(folder.FullName, "archive.zip");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var (name, content) in entries)
                {
                    // Disposing the writer closes the entry stream, which the zip needs before the
                    // next entry is created.
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(content);
                }
            }
            return new FileInfo(path);
        }

        [Fact]
        public void ExtractsFilesAndFoldersWithProgressToOneHundred()
        {
            // The two files are 5000 and 15000 characters long, so progress is reported over more
            // than one file. The entry under __MACOSX must be skipped.
            var source = MakeArchive(("top/", ""), ("top/a.txt", new string('a', 5000)), ("top/sub/b.txt", new string('b', 15000)), ("__MACOSX/top/x", "mac"));
            var target = new DirectoryInfo(Path.Combine(folder.FullName, "out"));
            var reports = new List<double>();

            // Each progress report is collected as a plain double, in the order it arrives.
            FSharpAsync.RunSynchronously(
                ArchiveExtraction.extract(target, FuncConvert.FromAction<Percentage>(p => reports.Add(p.Item)), source), null, null);

            Assert.Equal(new string('b', 15000), File.ReadAllText(Path.Combine(target.FullName, "top", "sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(target.FullName, "top", "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(target.FullName, "__MACOSX")));
            // The reports must never go down: the list must equal its own sorted copy.
            Assert.Equal(reports.OrderBy(p => p), reports);
            // The last report must be 100, compared to 6 decimal places.
            Assert.Equal(100.0, reports.Last(), 6);
        }

        [Fact]
        public void AnEntryThatLeavesTheTargetIsRefused()
        {
            // The entry name climbs one level above the target folder.
            var source = MakeArchive(("../escaped.txt", "x"));
            var target = new DirectoryInfo(Path.Combine(folder.FullName, "out"));
            var error = Assert.ThrowsAny<Exception>(() => FSharpAsync.RunSynchronously(
                ArchiveExtraction.extract(target, FuncConvert.FromAction<Percentage>(_ => { }), source), null, null));
            // RunSynchronously may wrap the failure, so the message is read from the inner
            // exception when there is one.
            Assert.Contains("resolves outside of the target directory", (error.InnerException ?? error).Message);
            // Nothing may be written into the parent folder that the entry points at.
            Assert.False(File.Exists(Path.Combine(folder.FullName, "escaped.txt")));
        }
    }

    public class ExtensionsTests
    {
        [Fact]
        public void CopyToAsyncReportsEachChunk()
        {
            // Ten bytes, 0 through 9, copied with a chunk size of 4.
            var source = new MemoryStream(Enumerable.Range(0, 10).Select(i => (byte)i).ToArray());
            var destination = new MemoryStream();
            var chunks = new List<int>();
            FSharpAsync.RunSynchronously(
                Extensions.CopyToAsync(source, destination, FuncConvert.FromAction<int>(chunks.Add), FSharpOption<int>.Some(4)), null, null);
            // The callback receives the byte count of each chunk: 4, 4, then the remaining 2.
            Assert.Equal(new[] { 4, 4, 2 }, chunks);
            Assert.Equal(source.ToArray(), destination.ToArray());
        }

        [Fact]
        public void ReadAsStringAsyncMasksTheLoginAndTheAuthorizationHeader()
        {
            // A login POST whose form body contains a password, sent with an Authorization header.
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/login")
            {
                Content = new StringContent("username=me&password=secret", Encoding.UTF8)
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer token");
            var read = FSharpAsync.RunSynchronously(Extensions.ReadAsStringAsync(request), null, null);
            // The body of a request to the login path is replaced as a whole by the masking text.
            Assert.Equal("***Obfuscated***", read.Content);
            // The Authorization header keeps its name, but its value becomes "***".
            Assert.Equal(new[] { "***" }, read.Headers.GetValues("Authorization"));

            var bare = FSharpAsync.RunSynchronously(Extensions.ReadAsStringAsync(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/")), null, null);
            // A request with no content gives null Content rather than an empty string.
            Assert.Null(bare.Content);
        }

        [Fact]
        public void RethrowOuterIfLooksInsideAggregates()
        {
            // The predicate matches ArgumentException only.
            var isArgument = FuncConvert.FromFunc<Exception, bool>(e => e is ArgumentException);
            var aggregate = new AggregateException(new Exception(), new ArgumentException());
            // If any inner exception of an aggregate matches, the aggregate itself is returned in
            // Some, the same instance.
            Assert.Same(aggregate, Extensions.rethrowOuterIf(isArgument, aggregate).Value);
            // F# None shows up as null here: no inner exception matches, so nothing is returned.
            Assert.Null(Extensions.rethrowOuterIf(isArgument, new AggregateException(new Exception())));
            // A plain exception that does not match also gives None.
            Assert.Null(Extensions.rethrowOuterIf(isArgument, new Exception()));
        }

        /// <summary>
        /// A flags enum, used to check that combined bits count as defined.
        /// </summary>
        [Flags]
        public enum Access { Read = 1, Write = 2, Run = 4 }

        public enum Plain { One = 1 }

        [Fact]
        public void EnumIsDefinedOnFlagsAndUnexpected()
        {
            // Read | Run is 5, a mix of defined flags, so it counts as defined.
            Assert.True(Extensions.Enum.isDefined<Access, int>(Access.Read | Access.Run));
            // 8 is not covered by any flag, so it is undefined.
            Assert.False(Extensions.Enum.isDefined<Access, int>((Access)8));
            // Without [Flags], the value 2 matches no member and is undefined.
            Assert.False(Extensions.Enum.isDefined<Plain, int>((Plain)2));
            // For a defined member, unexpected throws UnhandledException.
            Assert.Throws<UnhandledException>(() => Extensions.Enum.unexpected<Plain, int, string>(Plain.One));
            // For an undefined value it throws a plain Exception instead, with a message starting
            // "Undefined enum member".
            var undefined = Assert.Throws<Exception>(() => Extensions.Enum.unexpected<Plain, int, string>((Plain)2));
            Assert.StartsWith("Undefined enum member", undefined.Message);
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void NamesAreQualifiedByTheWebPortalHost()
        {
            // Each name is built under the portal host prefix. The log-in action is the one value
            // checked here that does not use that prefix.
            Assert.Equal("example.portal.client", Configuration.Package.Name.Item);
            Assert.Equal("example.portal.launcher", Configuration.Launcher.Name.Item);
            Assert.Equal("example.portal.client.AdminReceiver", Configuration.DeviceOwner.Receiver.Class.Name.Item);
            Assert.Equal("example.portal.client.REMOVE_DEVICE_OWNER", Configuration.DeviceOwner.RemovalReceiver.Action.Name.Item);
            Assert.Equal("app.elviria.client.action.LOG_IN", Configuration.Authentication.Intent.LogInAction.Item);
            Assert.Equal("contentChannelId-7wsNmZUlsi", Configuration.GraphQL.ContentChannelApiIds.Setup.MacZipForSelfUpdate.Item);
        }

        [Fact]
        public void AGuardedValueThatFailsItsCheckIsRefused()
        {
            // Guarded.Create checks the value at once and throws ArgumentException. Here the check
            // is the HTTP-scheme test and the value is an ftp URI.
            var error = Assert.Throws<ArgumentException>(() =>
                Guarded.Create(new Uri("ftp://files.example/"), Configuration.DnsProbe.HttpProtocol));
            // The refused value is included in the error message.
            Assert.Contains("ftp://files.example/", error.Message);
            // A string with a space fails the host-name regular expression, so it is refused too.
            Assert.Throws<ArgumentException>(() => Guarded.Create("not a host", v => System.Text.RegularExpressions.Regex.IsMatch(v, ELVIRIA.Core.Helpers.RegularExpressions.HostName), "Qualified host name is of wrong format"));
            Assert.Equal("https://dns-google.rules.example:8987/client/graphql", Configuration.GraphQL.Endpoint.Value.ToString());
        }
    }

    public class CmdTests
    {
        /// <summary>
        /// Calls every subscription in the command with a dispatch that adds to a blocking
        /// collection. It then takes exactly the expected number of messages, waiting up to ten
        /// seconds for each one. The waiting matters because async commands may dispatch on another
        /// thread after Invoke returns. Any messages beyond the expected count are ignored.
        /// </summary>
        private static List<T> Run<T>(FSharpList<FSharpFunc<FSharpFunc<T, Unit>, Unit>> cmd, int expected)
        {
            var messages = new BlockingCollection<T>();
            foreach (var sub in cmd)
                sub.Invoke(FuncConvert.FromAction<T>(messages.Add));
            return Enumerable.Range(0, expected).Select(_ =>
            {
                Assert.True(messages.TryTake(out var message, TimeSpan.FromSeconds(10)));
                return message;
            }).ToList();
        }

        [Fact]
        public void OfSubResultDispatchesAFailureOfTheSubscription()
        {
            var error = new InvalidOperationException("setup failed");
            // The subscription dispatches Ok 1 and then throws. Two messages are expected: the Ok,
            // then the failure.
            var messages = Run(Cmd.ofSubResult<int>(FuncConvert.FromAction<FSharpFunc<FSharpResult<int, Exception>, Unit>>(dispatch =>
            {
                dispatch.Invoke(FSharpResult<int, Exception>.NewOk(1));
                throw error;
            })), 2);
            Assert.Equal(1, messages[0].ResultValue);
            // The failure arrives as an Error holding the very exception that was thrown.
            Assert.Same(error, messages[1].ErrorValue);
        }

        [Fact]
        public void OfFuncReportsProgressThenTheOutcome()
        {
            // toMsg passes each operation through unchanged, so the messages can be checked by
            // their case.
            var toMsg = FuncConvert.FromFunc<Operation<int, string, Exception>, Operation<int, string, Exception>>(op => op);
            var messages = Run(Cmd.OfFunc.eitherProgressableOperation(
                FuncConvert.FromFunc<FSharpFunc<int, Unit>, FSharpFunc<string, string>>(report => FuncConvert.FromFunc<string, string>(arg =>
                {
                    // Reporting 50 from inside the work must come out as an InProgress message
                    // before the result.
                    report.Invoke(50);
                    return arg + "!";
                })), "done", toMsg), 2);
            Assert.Equal(50, Assert.IsType<Operation<int, string, Exception>.InProgress>(messages[0]).Item);
            // The result of the work, "done" plus "!", arrives as Succeeded.
            Assert.Equal("done!", Assert.IsType<Operation<int, string, Exception>.Succeeded>(messages[1]).Item);

            var failed = Run(Cmd.OfFunc.eitherProgressableOperation(
                FuncConvert.FromFunc<FSharpFunc<int, Unit>, FSharpFunc<string, string>>(_ => FuncConvert.FromFunc<string, string>(arg => throw new InvalidOperationException(arg))),
                "broken", toMsg), 1);
            Assert.Equal("broken", Assert.IsType<Operation<int, string, Exception>.Failed>(failed[0]).Item.Message);
        }

        [Fact]
        public void OfAsyncEitherOperationEndsInSuccessOrFailure()
        {
            var toMsg = FuncConvert.FromFunc<Operation<Unit, int, Exception>, Operation<Unit, int, Exception>>(op => op);
            var succeeded = Run(Cmd.OfAsync.eitherOperation(
                FuncConvert.FromFunc<int, FSharpAsync<int>>(x => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(x * 2)), 21, toMsg), 1);
            Assert.Equal(42, Assert.IsType<Operation<Unit, int, Exception>.Succeeded>(succeeded[0]).Item);

            var failed = Run(Cmd.OfAsyncImmediate.eitherOperation(
                FuncConvert.FromFunc<int, FSharpAsync<int>>(x => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(
                    FuncConvert.FromFunc<Unit, FSharpAsync<int>>(_ => throw new InvalidOperationException("no")))), 1, toMsg), 1);
            Assert.Equal("no", Assert.IsType<Operation<Unit, int, Exception>.Failed>(failed[0]).Item.Message);
        }
    }
}
