/*
 * Builds a throwaway folder tree that mimics attached headsets for tests. Each serial gets a
 * folder under Home holding its state, property and package files. A generated shell script at
 * AdbPath appends each command line to Calls, then runs python3 on the script found by FindUp,
 * with ADB_STANDIN_HOME set to Home. Adb and Logger give code under test a client and a
 * level-then-message logger, and both append to Logged. MakeApk writes zip archives into Root, and
 * Dispose deletes the whole tree, so every path handed out is valid only until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ELVIRIA.Setup;
using Microsoft.FSharp.Core;
using Serilog.Events;

namespace ELVIRIA.Tests
{
    /// <summary>
    /// A folder of headsets for the adb stand-in, with an adb that plays them, and the files that
    /// tests make.
    /// </summary>
    public sealed class Headsets : IDisposable
    {
        /// <summary>
        /// Each instance gets its own uniquely named temp subdirectory, so instances never share
        /// headset files or call logs.
        /// </summary>
        public DirectoryInfo Root { get; } = Directory.CreateTempSubdirectory("elviria-headsets-");
        public string Home => Path.Combine(Root.FullName, "home");
        /// <summary>The adb commands run, a line each.</summary>
        public string Calls => Path.Combine(Root.FullName, "calls");
        public string AdbPath { get; }
        /// <summary>
        /// Holds "Level: message" strings from both Adb and Logger, in the order they were logged.
        /// </summary>
        public List<string> Logged { get; } = new List<string>();

        public Headsets()
        {
            Directory.CreateDirectory(Home);
            // Throws FileNotFoundException before anything is written if no ancestor folder holds
            // stubs/adb/adb.
            var standIn = FindUp(Path.Combine("stubs", "adb", "adb"));
            AdbPath = Path.Combine(Root.FullName, "adb");
            // "$*" joins the arguments with spaces into one logged line, while "$@" passes each
            // argument to python3 unchanged.
            File.WriteAllText(AdbPath, $"#!/bin/sh\necho \"$*\" >> '{Calls}'\nADB_STANDIN_HOME='{Home}' exec python3 '{standIn}' \"$@\"\n");
            // Sets the mode to owner read, write and execute; without the execute bit the script
            // could not be launched as adb.
            File.SetUnixFileMode(AdbPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public static string FindUp(string relativePath)
        {
            // Walks from the build output folder up to the filesystem root and returns the first
            // match, file or folder, so the nearest ancestor wins.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, relativePath);
                if (File.Exists(candidate) || Directory.Exists(candidate))
                    return candidate;
            }
            throw new FileNotFoundException(relativePath);
        }

        /// <summary>
        /// Each read builds a new client; the logger is curried, taking the level first and then
        /// the message object.
        /// </summary>
        public Adb.IAdb Adb => new Adb.AdbClient(
            FuncConvert.FromFunc<LogEventLevel, FSharpFunc<object, Unit>>(level => FuncConvert.FromAction<object>(message => Logged.Add($"{level}: {message}"))),
            AdbPath);

        public FSharpFunc<LogEventLevel, FSharpFunc<string, Unit>> Logger =>
            FuncConvert.FromFunc<LogEventLevel, FSharpFunc<string, Unit>>(level => FuncConvert.FromAction<string>(message => Logged.Add($"{level}: {message}")));

        /// <summary>A headset in the state given; packages are "name version" pairs.</summary>
        public Shared.AdbName Add(string serial, string model, string state = "device", IDictionary<string, string> props = null, IEnumerable<string> packages = null)
        {
            // CreateDirectory succeeds on an existing folder, so adding the same serial again
            // overwrites its state, props and packages files.
            var dir = Directory.CreateDirectory(Path.Combine(Home, serial)).FullName;
            File.WriteAllText(Path.Combine(dir, "state"), state + "\n");
            var allProps = new Dictionary<string, string>
            {
                ["ro.product.model"] = model,
                ["ro.product.manufacturer"] = "Oculus",
                ["ro.serialno"] = serial,
                ["ro.product.cpu.abi"] = "arm64-v8a",
                ["ro.product.cpu.abilist"] = "arm64-v8a,armeabi-v7a,armeabi",
                ["ro.build.version.sdk"] = "32",
                ["ro.build.version.release"] = "12",
                ["ro.build.display.id"] = "SQ3A.220605.009.A1",
            };
            // Caller entries replace defaults with the same key, and new keys are added.
            foreach (var pair in props ?? new Dictionary<string, string>())
                allProps[pair.Key] = pair.Value;
            // Writes one key=value line per property.
            File.WriteAllLines(Path.Combine(dir, "props"), allProps.Select(pair => $"{pair.Key}={pair.Value}"));
            // With no packages the file is still created, but empty.
            File.WriteAllLines(Path.Combine(dir, "packages"), packages ?? Array.Empty<string>());
            return Shared.AdbName.NewAdbName(serial);
        }

        public string HeadsetFile(string serial, string name) => Path.Combine(Home, serial, name);

        /// <summary>
        /// A missing file reads as "", so tests can assert that adb never wrote it.
        /// </summary>
        public string Read(string serial, string name) =>
            File.Exists(HeadsetFile(serial, name)) ? File.ReadAllText(HeadsetFile(serial, name)) : "";

        /// <summary>
        /// Creates or truncates the file; the serial's folder must already exist through Add, or
        /// the write throws.
        /// </summary>
        public void Touch(string serial, string name) => File.WriteAllText(HeadsetFile(serial, name), "");

        /// <summary>An apk whose manifest names the package and its version.</summary>
        public string MakeApk(string fileName, string package, string version, int padding = 100)
        {
            var path = Path.Combine(Root.FullName, fileName);
            // fileName may include subfolders, which are created under Root.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Create mode opens the file as new, so reusing a fileName fails instead of replacing
            // the archive.
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            using (var writer = new StreamWriter(archive.CreateEntry("AndroidManifest.xml").Open()))
                writer.Write($"<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"{package}\" android:versionName=\"{version}\"/>");
            using (var writer = new StreamWriter(archive.CreateEntry("classes.dex").Open()))
                writer.Write(new string('x', padding));
            return path;
        }

        public void Dispose() => Root.Delete(true);
    }
}
