/*
 * Gathers the fixed names, keys and service addresses that the client, its launcher and their
 * receivers share. The three top-level settings each give Guarded.Create a default value, a
 * validation predicate and an error message. The four service endpoints pass DnsProbe.HttpProtocol
 * as their second argument instead. Package and class names come from the client or launcher
 * PackageName, and both of those embed WebPortalHost.Value. Each nested static class initializes
 * on first use and keeps the values it read at that moment.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;
using ELVIRIA.Core.Helpers;
using ActionName = ELVIRIA.Core.SharedTypes.ActionName;
using ApiId = ELVIRIA.Core.SharedTypes.ApiId;
using ClassName = ELVIRIA.Core.SharedTypes.ClassName;
using PackageName = ELVIRIA.Core.SharedTypes.PackageName;

namespace ELVIRIA.Core
{
    public static partial class Configuration
    {
        /// <summary>
        /// Launcher.Name, Package.Name and DnsProbe.FormattedUrl all read this Value. The host
        /// setting therefore shapes every qualified package name and the probe address.
        /// </summary>
        public static Guarded<string, string> WebPortalHost { get; } = Guarded.Create(
            "portal.example",
            value => Regex.IsMatch(value, RegularExpressions.HostName),
            "Qualified host name is of wrong format");

        /// <summary>
        /// IsAbsoluteUri is true for the default https address and false for a Uri built with
        /// UriKind.Relative, such as "resize/".
        /// </summary>
        public static Guarded<Uri, Uri> ImageResize { get; } = Guarded.Create(
            new Uri("https://images.portal.example/"),
            value => value.IsAbsoluteUri,
            "Absolute Uri value for JPG To WEBP Image Resize service");

        /// <summary>
        /// Same absolute-only rule as ImageResize. The trailing slash matters if callers combine
        /// this base with relative paths: when combining, Uri drops the last segment of a base that
        /// has no trailing slash.
        /// </summary>
        public static Guarded<Uri, Uri> UserAuthenticationAuthority { get; } = Guarded.Create(
            new Uri("https://login.portal-id.example/"),
            value => value.IsAbsoluteUri,
            "Absolute Uri value for User Authentication Authority");

        public static class Launcher
        {
            /// <summary>
            /// Being const, this string is copied into every assembly that references it. Those
            /// assemblies must be rebuilt when it changes.
            /// </summary>
            public const string Literal = "app.elviria.launcher";

            /// <summary>
            /// Set once, when Launcher is first initialized. With the default host it pairs the
            /// literal with Some("portal.example"). A later change to WebPortalHost would not reach
            /// it.
            /// </summary>
            public static PackageName Name { get; } =
                new PackageName(Literal, FSharpOption<string>.Some(WebPortalHost.Value));
        }

        public static class Package
        {
            public const string Literal = "app.elviria.client";

            /// <summary>
            /// Built the same way as Launcher.Name. Most ApiId and ClassName values below are
            /// scoped to this name.
            /// </summary>
            public static PackageName Name { get; } =
                new PackageName(Literal, FSharpOption<string>.Some(WebPortalHost.Value));
        }

        public static partial class DnsProbe
        {
            /// <summary>
            /// With the default host this yields "dns-google.portal.example". Like the package
            /// names, it is fixed at first use of DnsProbe.
            /// </summary>
            public static string FormattedUrl { get; } = $"dns-google.{WebPortalHost.Value}";
        }

        public static class PublicOpenApi
        {
            /// <summary>
            /// All four endpoints use host dns-google.rules.example on port 8987 and differ only in
            /// path. They do not derive from WebPortalHost, so changing that setting leaves them
            /// unchanged. Changing DnsProbe.HttpProtocol affects all four at once.
            /// </summary>
            public static Guarded<Uri, Uri> Endpoint { get; } = Guarded.Create(
                new Uri("https://dns-google.rules.example:8987/open/tokens/issue"),
                DnsProbe.HttpProtocol);
        }

        public static class DeviceOpenApi
        {
            public static Guarded<Uri, Uri> Endpoint { get; } = Guarded.Create(
                new Uri("https://dns-google.rules.example:8987/device/tokens/refresh"),
                DnsProbe.HttpProtocol);
        }

        public static class GraphQL
        {
            public static Guarded<Uri, Uri> Endpoint { get; } = Guarded.Create(
                new Uri("https://dns-google.rules.example:8987/client/graphql"),
                DnsProbe.HttpProtocol);

            /// <summary>
            /// Same host and port as Endpoint; only the path differs, /device/graphql instead of
            /// /client/graphql.
            /// </summary>
            public static Guarded<Uri, Uri> CurrentDeviceEndpoint { get; } = Guarded.Create(
                new Uri("https://dns-google.rules.example:8987/device/graphql"),
                DnsProbe.HttpProtocol);

            /// <summary>
            /// Each ApiId pairs an owning PackageName with a channel identifier string, which is
            /// used exactly as written.
            /// </summary>
            public static class ContentChannelApiIds
            {
                public static class Cli
                {
                    public static ApiId Windows { get; } = new ApiId(Package.Name, "contentChannelId-HQXAWL0LSJ");

                    public static ApiId Mac { get; } = new ApiId(Package.Name, "contentChannelId-4FcGNt9c6B");

                    public static ApiId Linux { get; } = new ApiId(Package.Name, "contentChannelId-i89CZWFcRG");
                }

                public static class Setup
                {
                    public static ApiId Windows { get; } = new ApiId(Package.Name, "contentChannelId-7vN8FBuT6z");
                    public static ApiId MacDmgForInitialInstall { get; } = new ApiId(Package.Name, "contentChannelId-7EsIIX1UdQ");
                    public static ApiId MacZipForSelfUpdate { get; } = new ApiId(Package.Name, "contentChannelId-7wsNmZUlsi");
                }

                public static class Launcher
                {
                    /// <summary>
                    /// Configuration.Launcher must be spelled out. Inside this class the name
                    /// Launcher resolves to ContentChannelApiIds.Launcher, which has no Name
                    /// member, so the short form would not compile.
                    /// </summary>
                    public static ApiId Generic { get; } = new ApiId(Configuration.Launcher.Name, "contentChannelId-N3v3qvSgPj");
                    public static ApiId Pico { get; } = new ApiId(Configuration.Launcher.Name, "contentChannelId-h9ijOOh2n0");
                    public static ApiId HtcViveFocus3 { get; } = new ApiId(Configuration.Launcher.Name, "contentChannelId-NIEYYrIeaP");
                    public static ApiId MetaQuest { get; } = new ApiId(Configuration.Launcher.Name, "contentChannelId-h5J0YYhqZK");
                }

                public static class Client
                {
                    /// <summary>
                    /// These model-specific channels sit beside Generic, which splits channels by
                    /// CPU architecture instead.
                    /// </summary>
                    public static ApiId PicoNeo2 { get; } = new ApiId(Package.Name, "contentChannelId-KixVTYcS6q");
                    public static ApiId PicoNeo3 { get; } = new ApiId(Package.Name, "contentChannelId-QPzYSKex75");

                    public static class Generic
                    {
                        public static ApiId Arm64v8a { get; } = new ApiId(Package.Name, "contentChannelId-THh32RlRt4");
                        public static ApiId Armv7a { get; } = new ApiId(Package.Name, "contentChannelId-M1A5OsONGj");
                        public static ApiId X86_64 { get; } = new ApiId(Package.Name, "contentChannelId-StWsH4QGfr");
                    }
                }
            }
        }

        public static class Authentication
        {
            public static class Intent
            {
                /// <summary>
                /// These actions are built with None for the package, unlike
                /// RemovalReceiver.Action.Name, which is scoped to the client package.
                /// </summary>
                public static ActionName LogInAction { get; } = new ActionName("app.elviria.client.action.LOG_IN", FSharpOption<PackageName>.None);
                public static ActionName LogOutAction { get; } = new ActionName("app.elviria.client.action.LOG_OUT", FSharpOption<PackageName>.None);
                public static ActionName CheckRefreshTokenAction { get; } = new ActionName("app.elviria.client.action.CHECK_REFRESH_TOKEN", FSharpOption<PackageName>.None);
                public static ActionName CheckInitAction { get; } = new ActionName("app.elviria.client.action.CHECK_INIT", FSharpOption<PackageName>.None);
                public static ActionName SetupLogInAction { get; } = new ActionName("app.elviria.client.action.SETUP_LOG_IN", FSharpOption<PackageName>.None);
                public static ActionName CheckSetupLogInAction { get; } = new ActionName("app.elviria.client.action.CHECK_SETUP_LOG_IN", FSharpOption<PackageName>.None);
                /// <summary>
                /// A plain string key, not an ActionName, so it carries no package scope.
                /// </summary>
                public const string RefreshToken = "RefreshToken";
            }

            public static class SetupAuthenticatorService
            {
                public const string Literal = "app.elviria.client.SetupAuthenticatorService";

                /// <summary>
                /// Reading Package.Name here causes C# to initialize Package first, so the client
                /// PackageName is always available when this property is built.
                /// </summary>
                public static ClassName Name { get; } =
                    new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
            }

            public static class Receiver
            {
                public const string Literal = "app.elviria.client.AuthenticationReceiver";

                public static ClassName Name { get; } =
                    new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
            }
        }

        public static class DeviceOwner
        {
            public static class Receiver
            {
                public static class Class
                {
                    /// <summary>
                    /// The class name is given in full, including the client package prefix, and is
                    /// also paired with Package.Name.
                    /// </summary>
                    public const string Literal = "app.elviria.client.AdminReceiver";

                    public static ClassName Name { get; } =
                        new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
                }
            }

            public static class RemovalReceiver
            {
                public static class Class
                {
                    public const string Literal = "app.elviria.client.AdminRemover";

                    public static ClassName Name { get; } =
                        new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
                }

                public static class Action
                {
                    /// <summary>
                    /// Unlike the other action literals, this one has no dotted prefix. The client
                    /// PackageName passed alongside it is its only package information.
                    /// </summary>
                    public const string Literal = "REMOVE_DEVICE_OWNER";

                    public static ActionName Name { get; } =
                        new ActionName(Literal, FSharpOption<PackageName>.Some(Package.Name));
                }
            }
        }

        public static class AppStarter
        {
            public static class Receiver
            {
                /// <summary>
                /// Only the literal is defined here. No ClassName is built for this receiver, so
                /// callers get just the string.
                /// </summary>
                public const string Literal = "app.elviria.client.AppStarter";
            }
        }

        public static class SelfClosingActivity
        {
            public const string Literal = "app.elviria.client.SelfClosingActivity";

            public static ClassName Name { get; } =
                new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
        }

        public static class SetupDevice
        {
            public static class Intent
            {
                public static ActionName ConfigureApiTokenAuth { get; } = new ActionName("app.elviria.client.action.CONFIGURE_API_TOKEN_AUTH", FSharpOption<PackageName>.None);
                public static ActionName OverrideMyPackageReplacedAction { get; } = new ActionName("app.elviria.client.action.OVERRIDE_MY_PACKAGE_REPLACED", FSharpOption<PackageName>.None);
                public static ActionName ConfigureDeviceAction { get; } = new ActionName("app.elviria.client.action.CONFIGURE_DEVICE", FSharpOption<PackageName>.None);
                /// <summary>
                /// These three string keys sit in the same Intent class as the action names but are
                /// not ActionName values.
                /// </summary>
                public const string ClientSettings = "ClientSettings";
                public const string ClientSettingsFile = "ClientSettingsFile";
                public const string ApiTokenAuth = "ApiTokenAuth";
            }

            public static class Receiver
            {
                public const string Literal = "app.elviria.client.SetupDeviceReceiver";

                public static ClassName Name { get; } =
                    new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
            }
        }

        public static class ConfigureDevice
        {
            public static class Intent
            {
                /// <summary>
                /// The six key names below match the names of the six URI settings defined above.
                /// Being const, they are copied into calling assemblies like the other literals.
                /// </summary>
                public const string GraphQLApi = "GraphQLApi";

                public const string GraphQLCurrentDevice = "GraphQLCurrentDevice";

                public const string ImageResize = "ImageResize";

                public const string UserAuthAuthority = "UserAuthAuthority";

                public const string PublicOpenApi = "PublicOpenApi";

                public const string DeviceOpenApi = "DeviceOpenApi";

                /// <summary>
                /// Like the other Intent actions, this one is built with None for the package.
                /// </summary>
                public static ActionName SetEndpointsAction { get; } = new ActionName("app.elviria.client.action.SET_ENDPOINTS", FSharpOption<PackageName>.None);
            }

            public static class Receiver
            {
                public const string Literal = "app.elviria.client.ConfigurationReceiver";

                /// <summary>
                /// Built the same way as the other receiver names: the full literal plus the client
                /// PackageName.
                /// </summary>
                public static ClassName Name { get; } =
                    new ClassName(Literal, FSharpOption<PackageName>.Some(Package.Name));
            }
        }
    }
}
