using System;

namespace ELVIRIA.Core.Helpers
{
    public static class RegularExpressions
    {
        /// <summary>A fully qualified host name: two or more dot-separated labels.</summary>
        public const string HostName =
            @"^(?=.{1,253}$)[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+$";
    }
}

namespace ELVIRIA.Core
{
    /// <summary>A value that passed its check when it was made.</summary>
    public sealed class Guarded<T, U>
    {
        internal Guarded(U value)
        {
            Value = value;
        }

        public U Value { get; }
    }

    public static class Guarded
    {
        /// <summary>Refuses a value that fails its check, with the message given.</summary>
        public static Guarded<T, T> Create<T>(T value, Func<T, bool> isValid, string message) =>
            isValid(value) ? new Guarded<T, T>(value) : throw new ArgumentException($"{message}: {value}", nameof(value));

        public static Guarded<T, T> Create<T>(T value, Func<T, bool> isValid) =>
            Create(value, isValid, "Value failed its check");
    }

    public static partial class Configuration
    {
        public static partial class DnsProbe
        {
            /// <summary>The check for the endpoint URIs: absolute, over http or https.</summary>
            public static Func<Uri, bool> HttpProtocol { get; } = uri =>
                uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
