/*
 * Holds shared regular expressions for parsing command output text and a static counter; most
 * patterns are compiled, use explicit capture and time out after one second.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using CliWrap;
using CliWrap.EventStream;
using Serilog;

namespace ELVIRIA.Setup;

static partial class Adb {
	/// <summary>
	/// Code may be empty because \d* allows zero digits; Data is optional and stops at the first
	/// quote, so 'result=-1, data="ok"' yields Code -1 and Data ok.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static readonly
	Regex BroadcastResultRegex = new(
		@"Broadcast completed:\s*result\s*=\s*(?<Code>-?\d*)(?:,\s*data\s*=\s*""(?<Data>.*?)"")?",
		RegexOptions.ExplicitCapture | RegexOptions.Compiled, TimeSpan.FromSeconds(1));

	/// <summary>
	/// The greedy .* takes ComponentName up to the last closing brace on that line.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static readonly Regex DeviceOwnerRegex = new(@"Device Owner:\s*admin=ComponentInfo\{(?<ComponentName>.*)\}",
	                                        RegexOptions.ExplicitCapture | RegexOptions.Compiled,
	                                        TimeSpan.FromSeconds(1));

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static readonly Regex VersionNameRegex = new(@"versionName\s*=\s*(?<VersionName>[^\s]*)",
	                                        RegexOptions.ExplicitCapture | RegexOptions.Compiled,
	                                        TimeSpan.FromSeconds(1));

	/// <summary>
	/// Digits must end the text and follow a non-G character that may itself be a digit, so AG12
	/// matches but AG1 does not.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static readonly Regex NumericSuffixRegex = new(@"^.*[^G]\d+$");

	/// <summary>
	/// Multiline mode: a line starting SERVICE, then a line ending in Client:, and Output captures
	/// the whole line after that.
	/// </summary>
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static readonly Regex
	ServiceClientOutputRegex =
		new(
			@"(?m)^SERVICE.*(?:(?:\r\n|[\r\n]).+)Client:(?:(?:\r\n|[\r\n]))(?<Output>.*)",
			RegexOptions.ExplicitCapture | RegexOptions.Compiled, TimeSpan.FromSeconds(1));

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static int
	Counter;
}
