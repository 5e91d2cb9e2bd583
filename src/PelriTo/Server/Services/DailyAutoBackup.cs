/*
 * Decides from a list of file names whether this machine's daily automatic backup is due and which
 * older ones to delete. Both questions go through ThisMachineBackups. It keeps only names with
 * this machine's prefix and the extension whose middle part parses exactly in the timestamp
 * format; other names, manual backups included, are ignored.
 */
using System.Globalization;

namespace PelriTo.Server.Services;

internal enum DailyAutoBackupOutcome
{
    Skipped,
    Written
}

/// <summary>
/// Names and retention of automatic backups: <c>PelriTo_AutoBackup_{machine}_{yyyy-MM-dd_HHmmss}.mcbackup</c>,
/// apart from the manual <c>PelriTo_Backup_</c> files.
/// </summary>
internal static class DailyAutoBackup
{
    internal const string FileExtension = ".mcbackup";
    private const string TimestampFormat = "yyyy-MM-dd_HHmmss";

    internal static string Prefix(string machineToken) => $"PelriTo_AutoBackup_{machineToken}_";

    /// <summary>True when this machine has no automatic backup from <paramref name="now"/>'s local date.</summary>
    internal static bool IsDue(IEnumerable<string> names, string machineToken, DateTime now)
        => !ThisMachineBackups(names, machineToken).Any(backup => backup.Taken.Date == now.Date);

    /// <summary>This machine's automatic backups beyond the newest <paramref name="keep"/>.</summary>
    internal static IReadOnlyList<string> FilesToDelete(IEnumerable<string> names, string machineToken, int keep)
        => ThisMachineBackups(names, machineToken)
            .OrderByDescending(static backup => backup.Taken)
            .Skip(keep)
            .Select(static backup => backup.Name)
            .ToArray();

    /// <summary>
    /// Names with the prefix but an unparsable middle are dropped. For token A, a backup of token
    /// A_B starts with A's prefix but leaves B_ before the timestamp, so it fails to parse and is
    /// not counted as A's.
    /// </summary>
    private static IEnumerable<(string Name, DateTime Taken)> ThisMachineBackups(IEnumerable<string> names, string machineToken)
    {
        string prefix = Prefix(machineToken);
        foreach (string name in names)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParseExact(
                    name.Substring(prefix.Length, name.Length - prefix.Length - FileExtension.Length),
                    TimestampFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime taken))
            {
                // Taken carries no time zone; IsDue compares only its calendar date with now's.
                // FilesToDelete sorts on it newest first, so keeping 3 of 5 backups returns the 2
                // oldest.
                yield return (name, taken);
            }
        }
    }
}
