/*
 * Cleans per-user registry entries for one URL scheme. RemoveOtherHandlers runs two passes. The
 * first scans the user's RegisteredApplications for app-runtime registrations whose open command
 * launches a copy of the app executable other than keepExecutable. For each one it removes the
 * scheme mapping, and also the ProgID class key once nothing else references it. The second pass
 * runs only when keepExecutable is null: it deletes the bare marker key, but only if the key has
 * exactly its expected shape and no handler outside a package, or a machine-wide marker, could
 * rely on it. Reconcile applies this to the current user and local machine and notifies the shell
 * only when something changed.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Dramerel.App.Ivy.WinUI;

/// <summary>
/// Removes per-user link-handler entries for Scheme that launch another copy of
/// Dramerel.App.Ivy.exe, and the bare marker key for Scheme.
/// </summary>
internal static class WindowsProtocolRegistration
{
    internal const string Scheme = "dramerel.app.ivy.windows";
    /// <summary>
    /// A registration qualifies only if its value equals this prefix plus its own name plus the
    /// capabilities subkey.
    /// </summary>
    private const string RuntimeApplications = @"Software\Microsoft\WindowsAppRuntimeApplications\";
    /// <summary>
    /// This is the activation argument a runtime registration appends after the quoted executable;
    /// only command lines ending with exactly this text are parsed.
    /// </summary>
    private const string CommandSuffix = " \"----ms-protocol:%1\"";
    private const string MarkerPath = @"Software\Classes\" + Scheme;
    private const string UrlProtocol = "URL Protocol";
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// The result counts each changed registration once, plus one for a deleted marker. Passing
    /// null for keepExecutable lets every matching handler go and enables marker cleanup.
    /// </summary>
    internal static int RemoveOtherHandlers(RegistryKey userRoot, string? keepExecutable, RegistryKey? machineRoot = null)
    {
        var removed = RemoveDevelopmentHandlers(userRoot, keepExecutable);

        // The replaced host left this exact marker behind. Remove it only when no
        // package mapping can make it the active handler; other marker content belongs
        // to another host and must be preserved.
        if (keepExecutable == null &&
            RemoveEmptyMarker(userRoot, machineRoot ?? Registry.LocalMachine))
        {
            removed++;
        }

        return removed;
    }

    private static int RemoveDevelopmentHandlers(RegistryKey userRoot, string? keepExecutable)
    {
            // This key is opened read-only; the writes below reopen only the specific keys they
            // change.
            using var registrations = userRoot.OpenSubKey(@"Software\RegisteredApplications");
            if (registrations == null)
            {
                return 0;
            }

            var removed = 0;
            foreach (var registration in registrations.GetValueNames())
            {
                // Only names like "App.1A2B" pass, with hex digits in either case; "App." alone or
                // "App.XYZ" is skipped.
                if (!registration.StartsWith("App.", StringComparison.Ordinal) ||
                    registration.Length <= 4 ||
                    !registration[4..].All(Uri.IsHexDigit))
                {
                    continue;
                }
                // "Capabilties" is the key name the app runtime itself writes, misspelling included.
                var capability = RuntimeApplications + registration + @"\Capabilties";
                if (!string.Equals(
                    registrations.GetValue(registration) as string,
                    capability,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var urlAssociations = capability + @"\UrlAssociations";
                using var associations = userRoot.OpenSubKey(urlAssociations);
                var progId = registration + ".Protocol";
                var registeredProgId = associations?.GetValue(Scheme);
                // A missing mapping still proceeds so that a leftover ProgID can be cleaned up. A
                // mapping to any other ProgID, or one that is not a string, causes the
                // registration to be skipped.
                if (registeredProgId != null &&
                    !string.Equals(registeredProgId as string, progId, StringComparison.Ordinal))
                {
                    continue;
                }
                using var command = userRoot.OpenSubKey(
                    @"Software\Classes\" + progId + @"\shell\open\command");
                var commandLine = command?.GetValue(null) as string;
                // The executable is whatever precedes the exact activation suffix, with quotes
                // trimmed: "\"D:\b\Dramerel.App.Ivy.exe\" \"----ms-protocol:%1\"" gives
                // D:\b\Dramerel.App.Ivy.exe.
                if (commandLine == null || !commandLine.EndsWith(CommandSuffix, StringComparison.Ordinal))
                {
                    continue;
                }
                var executable = commandLine[..^CommandSuffix.Length].Trim('"');
                // A command whose file name is not the app executable, or one that points at the
                // kept executable (compared ignoring case), is left untouched.
                if (!string.Equals(Path.GetFileName(executable), "Dramerel.App.Ivy.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(executable, keepExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var changed = false;
                if (registeredProgId != null)
                {
                    using var writable = userRoot.OpenSubKey(urlAssociations, writable: true);
                    // If the associations key cannot be opened for writing, the registration is
                    // skipped and not counted.
                    if (writable == null)
                    {
                        continue;
                    }

                    writable.DeleteValue(Scheme, throwOnMissingValue: false);
                    changed = true;
                }

                using var fileAssociations = userRoot.OpenSubKey(capability + @"\FileAssociations");
                // The scheme's name is excluded because its mapping was just deleted or was never
                // present; the class key is removed only when no other URL or file association
                // still points at this ProgID.
                if (!References(associations, progId, Scheme) &&
                    !References(fileAssociations, progId))
                {
                    userRoot.DeleteSubKeyTree(@"Software\Classes\" + progId, throwOnMissingSubKey: false);
                    changed = true;
                }

                // A registration counts once even when both its mapping and its class key were
                // removed.
                if (changed)
                {
                    removed++;
                }
        }

        return removed;
    }

    private static bool References(
        RegistryKey? associations,
        string progId,
        string? excludedName = null)
    {
        // Returns true when any value other than excludedName holds progId, ignoring case; a
        // missing key references nothing, and a null excludedName excludes no value.
        if (associations == null)
        {
            return false;
        }

        return associations.GetValueNames().Any(name =>
            !string.Equals(name, excludedName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                associations.GetValue(name) as string,
                progId,
                StringComparison.OrdinalIgnoreCase));
    }

    private static bool RemoveEmptyMarker(RegistryKey userRoot, RegistryKey machineRoot)
    {
        try
        {
            if (!IsEmptyMarker(userRoot) || MayServeClassicHandler(userRoot, machineRoot))
            {
                return false;
            }

            // A plain DeleteSubKey is enough here because IsEmptyMarker has already required zero
            // subkeys.
            userRoot.DeleteSubKey(MarkerPath, throwOnMissingSubKey: false);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or
                ArgumentException or
                IOException or
                System.Security.SecurityException or
                UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsEmptyMarker(RegistryKey userRoot)
    {
        using var marker = userRoot.OpenSubKey(MarkerPath);
        if (marker == null || marker.SubKeyCount != 0)
        {
            return false;
        }

        var values = marker.GetValueNames();
        // The key must hold exactly two values, a default of "URL:" plus the scheme and an empty
        // "URL Protocol". Any subkey or extra value means another host owns the key.
        return values.Length == 2 &&
            values.Contains(string.Empty) &&
            values.Contains(UrlProtocol, StringComparer.OrdinalIgnoreCase) &&
            IsString(marker, string.Empty, "URL:" + Scheme) &&
            IsString(marker, UrlProtocol, string.Empty);
    }

    private static bool IsString(RegistryKey key, string name, string expected)
    {
        // The kind check means an expandable string or any non-string value with the same text
        // does not match.
        return key.GetValueKind(name) == RegistryValueKind.String &&
            string.Equals(key.GetValue(name) as string, expected, StringComparison.Ordinal);
    }

    private static bool MayServeClassicHandler(RegistryKey userRoot, RegistryKey machineRoot)
    {
        using (var marker = machineRoot.OpenSubKey(MarkerPath))
        {
            // Any machine-wide marker blocks cleanup, whatever it contains.
            if (marker != null)
            {
                return true;
            }
        }

        return MapsSchemeOutsidePackages(userRoot) || MapsSchemeOutsidePackages(machineRoot);
    }

    /// <summary>
    /// Unlike the first pass, every registration is examined here whatever its capabilities path
    /// looks like, and any mapping that is not a package mapping blocks marker removal.
    /// </summary>
    private static bool MapsSchemeOutsidePackages(RegistryKey root)
    {
        using var registrations = root.OpenSubKey(@"Software\RegisteredApplications");
        if (registrations == null)
        {
            return false;
        }

        foreach (var registration in registrations.GetValueNames())
        {
            if (registrations.GetValue(registration) is not string capability)
            {
                continue;
            }

            using var associations = root.OpenSubKey(capability + @"\UrlAssociations");
            var registeredProgId = associations?.GetValue(Scheme);
            // A non-null mapping is effective even when it is not a string and must
            // prevent final cleanup.
            if (registeredProgId != null && !IsPackageMapping(root, registration, registeredProgId as string))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsPackageMapping(RegistryKey root, string registration, string? progId)
    {
        if (!IsAppXName(registration) || !IsAppXName(progId))
        {
            return false;
        }
        // An AppX-shaped mapping whose class key is missing under this root does not count as a
        // package mapping, so it also blocks cleanup.
        using var handler = root.OpenSubKey(@"Software\Classes\" + progId);
        return handler != null;
    }

    /// <summary>
    /// Matches "AppX" followed by exactly 32 ASCII letters or digits, 36 characters in total; a
    /// null name fails.
    /// </summary>
    private static bool IsAppXName(string? name) =>
        name is { Length: 36 } &&
        name.StartsWith("AppX", StringComparison.Ordinal) &&
        name[4..].All(char.IsAsciiLetterOrDigit);

    internal static void Reconcile(string? keepExecutable)
    {
        // The shell is notified only when at least one entry was removed, so an unchanged registry
        // triggers no refresh.
        if (RemoveOtherHandlers(Registry.CurrentUser, keepExecutable, Registry.LocalMachine) > 0)
        {
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
