// Stand-in for the macOS Foundation API, which is not served: the search-path folders the setup
// program asks for, answered with this machine's per-user folders, and the program's bundle
// identifier, which is its assembly name. Written from what the program calls, not from the API's code.
using System;
using System.Reflection;

namespace Foundation
{
    public enum NSSearchPathDirectory
    {
        ApplicationSupportDirectory,
    }

    public enum NSSearchPathDomain
    {
        User,
    }

    public class NSUrl
    {
        internal NSUrl(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class NSFileManager
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        /// <summary>The user's folder for the directory: application support is the per-user data folder.</summary>
        public NSUrl[] GetUrls(NSSearchPathDirectory directory, NSSearchPathDomain domains) =>
            directory == NSSearchPathDirectory.ApplicationSupportDirectory && domains == NSSearchPathDomain.User
                ? new[] { new NSUrl(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify)) }
                : Array.Empty<NSUrl>();
    }

    public class NSBundle
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public string BundleIdentifier => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name;
    }
}
