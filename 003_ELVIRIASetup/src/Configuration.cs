/*
 * Builds, once, the version numbers of the assembly that holds this code and the component names
 * of several package classes, then exposes them through nested static classes in Setup's
 * Configuration. ConfigurationValues computes every value in its static constructor. Each public
 * getter in Configuration only reads one of those cached fields. Nothing is recomputed after the
 * first access.
 */
using System.Reflection;
using NuGet.Versioning;
using static ELVIRIA.Setup.Shared;
using CoreConfiguration = ELVIRIA.Core.Configuration;
using CoreExtensions = ELVIRIA.Core.Extensions;

namespace ELVIRIA.Setup
{
    /// <summary>
    /// Holds each computed value in a readonly static field, so every getter in Configuration
    /// returns the same instance for the life of the process.
    /// </summary>
    internal static class ConfigurationValues
    {
        internal static readonly Assembly Assembly;
        internal static readonly NuGetVersion Informational;
        internal static readonly NuGetVersion MajorMinorPatchWithPrerelease;
        internal static readonly ComponentName DeviceOwnerReceiverComponentName;
        internal static readonly ComponentName RemovalReceiverComponentName;
        internal static readonly ComponentName AuthenticationReceiverComponentName;
        internal static readonly ComponentName AuthenticationSetupAuthenticatorServiceComponentName;
        internal static readonly ComponentName SelfClosingActivityComponentName;
        internal static readonly ComponentName SetupDeviceReceiverComponentName;
        internal static readonly ComponentName ConfigureDeviceReceiverComponentName;

        /// <summary>
        /// The runtime runs this once, before the first access to any field here. If any step
        /// throws, the type stays unusable and every later access raises
        /// TypeInitializationException.
        /// </summary>
        static ConfigurationValues()
        {
            // Must come first: the next two lines read Configuration.Versions.assembly, which
            // returns this field, and it would still be null if this assignment ran after them.
            Assembly = typeof(Configuration.Versions.AssemblyGetter).Assembly;
            // Both version values are derived by Core's extension methods from this assembly, so
            // they follow whatever version metadata that assembly was built with.
            Informational = CoreExtensions.Informational(Configuration.Versions.assembly);
            MajorMinorPatchWithPrerelease = CoreExtensions.MajorMinorPatchWithPrerelease(Configuration.Versions.assembly);
            // Each of the seven component names pairs the same Core package name with one class
            // name from Core's configuration, so a change to that package name moves all of them
            // together.
            DeviceOwnerReceiverComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.DeviceOwner.Receiver.Class.Name);
            RemovalReceiverComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.DeviceOwner.RemovalReceiver.Class.Name);
            AuthenticationReceiverComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.Authentication.Receiver.Name);
            AuthenticationSetupAuthenticatorServiceComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.Authentication.SetupAuthenticatorService.Name);
            SelfClosingActivityComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.SelfClosingActivity.Name);
            SetupDeviceReceiverComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.SetupDevice.Receiver.Name);
            ConfigureDeviceReceiverComponentName = ComponentName.NewComponentName(CoreConfiguration.Package.Name, CoreConfiguration.ConfigureDevice.Receiver.Name);
        }
    }

    public static partial class Configuration
    {
        public static partial class Versions
        {
            /// <summary>Names this assembly through typeof.</summary>
            internal sealed class AssemblyGetter { }

            /// <summary>
            /// Lower-case and internal because the static constructor above relies on it while
            /// building the versions, and callers outside need only the parsed versions.
            /// </summary>
            internal static Assembly assembly
            {
                get { return ConfigurationValues.Assembly; }
            }

            public static NuGetVersion Informational
            {
                get { return ConfigurationValues.Informational; }
            }

            public static NuGetVersion MajorMinorPatchWithPrerelease
            {
                get { return ConfigurationValues.MajorMinorPatchWithPrerelease; }
            }
        }

        /// <summary>
        /// Mirrors Core's Configuration nesting, so Core's DeviceOwner.Receiver.Class.Name maps to
        /// the ready-made DeviceOwner.Receiver.ComponentName here.
        /// </summary>
        public static class DeviceOwner
        {
            public static class Receiver
            {
                public static ComponentName ComponentName
                {
                    get { return ConfigurationValues.DeviceOwnerReceiverComponentName; }
                }
            }

            public static class RemovalReceiver
            {
                public static ComponentName ComponentName
                {
                    get { return ConfigurationValues.RemovalReceiverComponentName; }
                }
            }
        }

        /// <summary>
        /// Unlike DeviceOwner, these names come from Core's Authentication.Receiver.Name and
        /// SetupAuthenticatorService.Name directly, with no Class level in between.
        /// </summary>
        public static class Authentication
        {
            public static class Receiver
            {
                public static ComponentName ComponentName
                {
                    get { return ConfigurationValues.AuthenticationReceiverComponentName; }
                }
            }

            public static class SetupAuthenticatorService
            {
                public static ComponentName ComponentName
                {
                    get { return ConfigurationValues.AuthenticationSetupAuthenticatorServiceComponentName; }
                }
            }
        }

        /// <summary>
        /// Exposes a top-level ComponentName with no Receiver level, matching Core's
        /// SelfClosingActivity.Name.
        /// </summary>
        public static class SelfClosingActivity
        {
            public static ComponentName ComponentName
            {
                get { return ConfigurationValues.SelfClosingActivityComponentName; }
            }
        }

        /// <summary>
        /// SetupDevice and ConfigureDevice each expose only the component name of their receiver.
        /// </summary>
        public static class SetupDevice
        {
            public static class Receiver
            {
                public static ComponentName ComponentName
                {
                    get { return ConfigurationValues.SetupDeviceReceiverComponentName; }
                }
            }
        }

        public static class ConfigureDevice
        {
            public static class Receiver
            {
                public static ComponentName ComponentName
                {
                    get { return ConfigurationValues.ConfigureDeviceReceiverComponentName; }
                }
            }
        }
    }
}
