using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Serilog.Events;

namespace ELVIRIA.Setup
{
    public static partial class Adb
    {
        /// <summary>A shell command on the headset answered with an error or an unexpected output.</summary>
        public class ShellCommandException : Exception
        {
            public ShellCommandException(string message) : base(message)
            {
            }
        }

        /// <summary>Makes the admin component the device owner, for the given user when there is one.</summary>
        internal static FSharpResult<string, string> ExecuteSetDeviceOwner(AdbClient client, Shared.AdbName adbName, Shared.ComponentName adminComponentName, FSharpOption<int> user)
        {
            var userParameter = user == null ? "" : $" --user {user.Value}";
            return client.ExecuteDeviceResult(adbName, $"shell dpm set-device-owner{userParameter} {adminComponentName}");
        }

        public partial class AdbClient
        {
            public AdbClient(FSharpFunc<LogEventLevel, FSharpFunc<object, Unit>> logger, string executableFileName)
            {
                this.logger = logger;
                this.executableFileName = executableFileName;
            }

            /// <summary>The ABIs of ro.product.cpu.abilist that setup knows; others are left out.</summary>
            internal Shared.Abi.AbiType[] GetDeviceSupportedAbis(Shared.AdbName adbName)
            {
                return GetDeviceProp<string>(adbName, "ro.product.cpu.abilist")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(Shared.Abi.names.ContainsKey)
                    .Select(Shared.Abi.parse)
                    .ToArray();
            }

            /// <summary>
            /// The model token of adb devices -l as a name: "model:Quest_2" gives "Quest 2", and no
            /// token gives an empty text.
            /// </summary>
            internal static string NormalizeDeviceDetails(string deviceDetails)
            {
                if (deviceDetails == null)
                    return string.Empty;
                var separator = deviceDetails.IndexOf(':');
                return deviceDetails.Substring(separator + 1).Replace('_', ' ').Trim();
            }

            /// <summary>
            /// Calls a service of an app through dumpsys; its answer is what the service prints
            /// after "Client:".
            /// </summary>
            string IAdb.CallService(Shared.AdbName adbName, Shared.ComponentName componentName, IEnumerable<string> param)
            {
                var commandResult = ExecuteDeviceCommand(adbName, $"shell dumpsys activity service {componentName} {string.Join(" ", param)}");
                var output = commandResult.StandardOutput;
                var match = ServiceClientOutputRegex.Match(output);
                if (!match.Success)
                    throw new ShellCommandException(output);
                return match.Groups["Output"].Value.Trim();
            }
        }
    }
}
