/*
 * Keeps the program's downloaded files under one data folder: APK dependencies in Dependencies,
 * update files in Updates, and settings.json at the top. DefaultFileHelper creates each subfolder
 * on demand before listing or writing to it. Both kinds of download stream over one shared
 * HttpClient into their folder and report progress as bytes arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using ELVIRIA.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static ELVIRIA.Core.SharedTypes;

namespace ELVIRIA.Setup
{
    /// <summary>The program's files under its data folder: dependencies, updates and settings.</summary>
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class FileHelper
    {
        public interface IFileHelper
        {
            IEnumerable<FileInfo> GetDependencyFiles();
            void DownloadDependency(Uri uri, string fileName, FSharpFunc<Percentage, Unit> onProgress);
            long GetFileLength(FileInfo file);
            FilePath CreateLocalSettingsFile(JSON json);
            IEnumerable<FileInfo> GetUpdateFiles(string extension);
            void DownloadUpdate(Uri uri, string fileName, FSharpFunc<Percentage, Unit> onProgress);
        }

        public class DefaultFileHelper : IFileHelper
        {
            /// <summary>
            /// One static client is shared by every instance, so connections are reused across
            /// downloads.
            /// </summary>
            private static readonly HttpClient httpClient = new HttpClient();
            internal DirectoryInfo dataDirectory;

            public DefaultFileHelper(DirectoryInfo dataDirectory)
            {
                this.dataDirectory = dataDirectory;
            }

            /// <summary>
            /// CreateDirectory returns the folder if it already exists, so listing in a fresh data
            /// folder yields no files instead of throwing.
            /// </summary>
            internal DirectoryInfo Subdirectory(string name) =>
                Directory.CreateDirectory(Path.Combine(dataDirectory.FullName, name));

            /// <summary>Downloads into the folder, reporting the share of the length received so far.</summary>
            internal void Download(Uri uri, DirectoryInfo folder, string fileName, FSharpFunc<Percentage, Unit> onProgress)
            {
                // Blocks until the headers arrive, so the body is streamed rather than buffered. A
                // non-success status throws before any file is created.
                using var response = httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                long received = 0;
                // The lambda closes over received, so the running total grows with each byte count
                // passed in.
                var reportBytesRead = FuncConvert.FromAction<int>(read =>
                {
                    received += read;
                    // Reports only when the server sends a positive Content-Length. With 40 of 200
                    // bytes received it reports 20.0; without a length, nothing is reported.
                    if (length > 0)
                        onProgress.Invoke(Percentage.NewPercentage(100.0 * received / length.Value));
                });
                using var source = response.Content.ReadAsStream();
                // File.Create overwrites an existing file of the same name.
                using var destination = File.Create(Path.Combine(folder.FullName, fileName));
                FSharpAsync.RunSynchronously(Extensions.CopyToAsync(source, destination, reportBytesRead, null), null, null);
            }

            public IEnumerable<FileInfo> GetDependencyFiles() => Subdirectory("Dependencies").EnumerateFiles("*.apk");

            public void DownloadDependency(Uri uri, string fileName, FSharpFunc<Percentage, Unit> onProgress) =>
                Download(uri, Subdirectory("Dependencies"), fileName, onProgress);

            public long GetFileLength(FileInfo file) => file.Length;

            public FilePath CreateLocalSettingsFile(JSON json)
            {
                var path = Path.Combine(dataDirectory.FullName, "settings.json");
                // Creates the data folder if it is absent; an existing settings.json is replaced.
                dataDirectory.Create();
                File.WriteAllText(path, json.Item);
                return FilePath.NewFilePath(path);
            }

            /// <summary>
            /// The extension includes its dot, so ".zip" gives the pattern "*.zip".
            /// </summary>
            public IEnumerable<FileInfo> GetUpdateFiles(string extension) => Subdirectory("Updates").EnumerateFiles("*" + extension);

            public void DownloadUpdate(Uri uri, string fileName, FSharpFunc<Percentage, Unit> onProgress) =>
                Download(uri, Subdirectory("Updates"), fileName, onProgress);
        }
    }
}
