/*
 * Defines the argument contract and line protocol for handing an update between two processes.
 * BuildArguments emits a fixed argument list, and TryParseArguments accepts a list back only when
 * each option appears once, the protocol number matches, and the pipe name, parent id, start value
 * and four-part package version all pass validation. Messages then travel as single
 * space-delimited UTF-8 lines ended by a newline: WriteAsync sends them, and ReadAsync reads one
 * and passes it to Parse. Parse turns any line it cannot match into an Unknown message instead of
 * throwing.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramerel.App.Ivy.Services.Updates;

/// <summary>Shared already-updated/setup update helper contract.</summary>
internal static partial class IvyUpdateHandoff
{
	// Wire a version first without changing the old startup parser. Protocol 1 also
	// sets the first real package version, and no older helper accepts it.
	internal const int ProtocolVersion = 1;
	/// <summary>
	/// On write this limit includes the trailing newline; on read at most 255 content bytes fit
	/// before the newline, so both ends agree on the same maximum line.
	/// </summary>
	internal const int MaxLineBytes = 256;
	internal const string UpdateSwitch = "--update";
	internal const string ProtocolOption = "--protocol";
	internal const string PipeOption = "--handoff";
	internal const string ParentProcessOption = "--parent-pid";
	internal const string ParentStartOption = "--parent-started";
	internal const string PackageVersionOption = "--package-version";
	internal const string RestartSwitch = "--restart";
	// Set only on the re-spawned process so readiness relay cannot loop.
	internal const string RelayedSwitch = "--relayed";
	internal const int RelayedExitCode = 20;
	internal const string Ready = "READY";
	internal const string Go = "GO";
	internal const string Cancel = "CANCEL";

	/// <summary>
	/// The "N" format yields 32 lowercase hex digits with no hyphens, which is exactly what the
	/// PipeName pattern requires, so every generated name passes IsPipeName.
	/// </summary>
	internal static string NewPipeName() => $"dramerel-update-{Guid.NewGuid():N}";

	// This crosses the caller/helper boundary and also becomes a Win32 handle.
	// Match the full generated value instead of trusting a prefix or shape.
	internal static bool IsPipeName(string? value) =>
		value is not null && PipeName().IsMatch(value);

	internal static IReadOnlyList<string> BuildArguments(
		IvyUpdateHandoffArguments arguments)
	{
		// Sized for the eleven fixed values plus both optional switches.
		var values = new List<string>(13)
		{
			UpdateSwitch,
			ProtocolOption,
			ProtocolVersion.ToString(CultureInfo.InvariantCulture),
			PipeOption,
			arguments.PipeName,
			ParentProcessOption,
			arguments.ParentProcessId.ToString(CultureInfo.InvariantCulture),
			ParentStartOption,
			arguments.ParentStartTime.ToString(CultureInfo.InvariantCulture),
			PackageVersionOption,
			arguments.PackageVersion
		};
		// The optional switches go after the fixed values; TryParseArguments accepts tokens in any
		// order, so this order is not required.
		if (arguments.Restart)
			values.Add(RestartSwitch);
		if (arguments.Relayed)
			values.Add(RelayedSwitch);
		return values;
	}

	/// <summary>
	/// Only checks that the switch is present; TryParseArguments does the full validation.
	/// </summary>
	internal static bool IsRequested(IEnumerable<string> args) =>
		args.Any(arg => arg == UpdateSwitch);

	internal static bool TryParseArguments(
		IReadOnlyList<string> args,
		[NotNullWhen(true)] out IvyUpdateHandoffArguments? arguments,
		out string error)
	{
		arguments = null;
		// The default code for any malformed list; only a protocol mismatch replaces it, and
		// success clears it.
		error = "SETUP-UPDATE-ARGS";
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		var switches = new HashSet<string>(StringComparer.Ordinal);
		for (var i = 0; i < args.Count; i++)
		{
			var arg = args[i];
			if (arg is UpdateSwitch or RestartSwitch or RelayedSwitch)
			{
				// Bare switches take no value, and a repeated switch rejects the whole list.
				if (!switches.Add(arg))
					return false;
				continue;
			}
			// Each option consumes the next token as its value, so an unknown token, an option in
			// last position or a repeated option fails; for example ["--update", "--handoff"]
			// fails because ++i reaches Count.
			if (arg is not (ProtocolOption or PipeOption or ParentProcessOption
				or ParentStartOption or PackageVersionOption) ||
				++i >= args.Count || values.ContainsKey(arg))
				return false;
			values[arg] = args[i];
		}

		// The dictionary can only hold the five known options, so a count of five means every
		// option was supplied.
		if (!switches.Contains(UpdateSwitch) || values.Count != 5)
			return false;
		// NumberStyles.None rejects signs, whitespace and separators, so "+1" and " 1" both fail.
		if (!int.TryParse(values[ProtocolOption], NumberStyles.None,
			CultureInfo.InvariantCulture, out var protocol))
			return false;
		// The protocol is checked before the other values so that a mismatch reports its own error
		// code.
		if (protocol != ProtocolVersion)
		{
			error = "SETUP-UPDATE-PROTOCOL";
			return false;
		}
		if (!IsPipeName(values[PipeOption]) ||
			!int.TryParse(values[ParentProcessOption], NumberStyles.None,
				CultureInfo.InvariantCulture, out var parentPid) || parentPid <= 0 ||
			!long.TryParse(values[ParentStartOption], NumberStyles.None,
				CultureInfo.InvariantCulture, out var start) || start <= 0 ||
			!IsPackageVersion(values[PackageVersionOption]))
			return false;

		arguments = new IvyUpdateHandoffArguments(values[PipeOption], parentPid,
			start, values[PackageVersionOption],
			switches.Contains(RestartSwitch), switches.Contains(RelayedSwitch));
		error = string.Empty;
		return true;
	}

	internal static string Hello(int processId) =>
		string.Create(CultureInfo.InvariantCulture, $"HELLO {ProtocolVersion} {processId}");

	/// <summary>
	/// A code that fails the pattern is replaced, so the output stays a two-token line that Parse
	/// accepts.
	/// </summary>
	internal static string Fail(string code) =>
		"FAIL " + (FailureCode().IsMatch(code) ? code : "SETUP-UPDATE-UNKNOWN");

	internal static async Task<IvyUpdateHandoffMessage?> ReadAsync(Stream stream,
		CancellationToken cancellationToken)
	{
		var buffer = new byte[MaxLineBytes];
		var length = 0;
		var one = new byte[1];
		while (true)
		{
			// Reads one byte at a time so nothing after the newline is consumed, which leaves
			// later lines for the next call; if the stream ends mid-line, the partial bytes are
			// dropped and null is returned.
			if (await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 0)
				return null;
			if (one[0] == '\n')
				break;
			if (length == buffer.Length - 1)
				throw new InvalidDataException("The handoff line is too long.");
			buffer[length++] = one[0];
		}

		string line;
		try
		{
			// The strict encoding throws on invalid bytes instead of substituting replacement
			// characters.
			line = new UTF8Encoding(false, true).GetString(buffer, 0, length);
		}
		catch (DecoderFallbackException exception)
		{
			throw new InvalidDataException("The handoff line is not UTF-8.", exception);
		}
		return Parse(line);
	}

	internal static async Task WriteAsync(Stream stream, string message,
		CancellationToken cancellationToken)
	{
		// The size is checked after encoding because multibyte characters make the byte count
		// larger than the character count.
		var bytes = Encoding.UTF8.GetBytes(message + "\n");
		if (bytes.Length > MaxLineBytes)
			throw new ArgumentException("The handoff message is too long.", nameof(message));
		await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
		await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
	}

	internal static IvyUpdateHandoffMessage Parse(string line)
	{
		// Splitting on a single space means doubled or trailing spaces produce empty parts; "READY
		// " becomes ["READY", ""] and falls through to Unknown.
		var parts = line.Split(' ');
		switch (parts)
		{
			// HELLO is accepted only with the current protocol number and a positive process id;
			// "HELLO 2 42" is Unknown.
			case ["HELLO", var version, var pid]
				when version == ProtocolVersion.ToString(
					CultureInfo.InvariantCulture) &&
					int.TryParse(pid, NumberStyles.None,
						CultureInfo.InvariantCulture, out var parsedPid) &&
					parsedPid > 0:
				return new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Hello, parsedPid);
			case [Ready]:
				return new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Ready, 0);
			case ["FAIL", var code] when FailureCode().IsMatch(code):
				return new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Fail, 0, code);
			case [Go]:
				return new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Go, 0);
			case [Cancel]:
				return new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Cancel, 0);
			default:
				return new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Unknown, 0);
		}
	}

	private static bool IsPackageVersion(string value)
	{
		var parts = value.Split('.');
		return parts.Length == 4 && parts.All(part =>
			part.Length is > 0 and <= 5 &&
			part.All(char.IsAsciiDigit) &&
			int.Parse(part, CultureInfo.InvariantCulture) <= ushort.MaxValue);
	}

	[GeneratedRegex("^dramerel-update-[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
	private static partial Regex PipeName();

	// Unknown codes are normalised at both ends, so the space-delimited wire
	// format cannot be corrupted by exception text or localised strings.
	[GeneratedRegex("^[A-Z0-9-]{1,48}$", RegexOptions.CultureInvariant)]
	private static partial Regex FailureCode();
}

internal sealed record IvyUpdateHandoffArguments(string PipeName,
	int ParentProcessId, long ParentStartTime, string PackageVersion,
	bool Restart, bool Relayed = false);

/// <summary>
/// ProcessId is set only for Hello messages and Code only for Fail messages; other kinds keep the
/// defaults.
/// </summary>
internal readonly record struct IvyUpdateHandoffMessage(
	IvyUpdateHandoffKind Kind,
	int ProcessId = 0,
	string? Code = null);
