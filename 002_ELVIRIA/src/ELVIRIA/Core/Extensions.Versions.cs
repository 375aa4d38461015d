using System;
using System.Reflection;
using NuGet.Versioning;

namespace ELVIRIA.Core;

public static partial class Extensions
{
    /// <summary>The assembly's informational version, build metadata included.</summary>
    public static NuGetVersion Informational(Assembly assembly) =>
        NuGetVersion.Parse(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);

    /// <summary>
    /// The assembly version's major, minor and patch, with the prerelease label of its
    /// informational version.
    /// </summary>
    public static NuGetVersion MajorMinorPatchWithPrerelease(Assembly assembly)
    {
        var version = assembly.GetName().Version;
        return new NuGetVersion(version.Major, version.Minor, version.Build, Informational(assembly).Release);
    }
}

/// <summary>A defined case that the code does not handle.</summary>
public class UnhandledException : Exception
{
    public UnhandledException(string message) : base(message)
    {
    }
}
