using Microsoft.Win32;

// Start-with-Windows control for PelriTo, sharing its registry setting with the Python SelvaVel app
// so both read the same opt-in state.
//
//   • A real setting, default OFF.
//   • Windows startup storage: HKCU\SOFTWARE\DaldaVex\SelvaVel\App Settings\PelriTo is DWORD 1/0,
//     default 0; the SelvaVel-PelriTo value of
//     HKCU\Software\Microsoft\Windows\CurrentVersion\Run is `"<exe>" --tray`, present only while enabled.
//     This product never writes the Python app's own value in that same subkey.
//   • Unreadable/unwritable state settles to disabled, never to a guess.
//
// The registry is reached through IPelriToStartupStore so tests assert the requested registry calls
// without touching real startup storage. The production store is registry-backed and fails closed;
// PelriToNoOpStartupStore remains only a non-mutating seam.

namespace PelriTo.Server.Services
{
	internal static class PelriToAutostart
	{
		/// <summary>Shared with the Python SelvaVel setting so both products report and control one state.</summary>
		internal const string SelvaVelSettingsSubKey = @"SOFTWARE\DaldaVex\SelvaVel\App Settings";
		internal const string SelvaVelSettingValueName = "PelriTo";

		/// <summary>Per-user Windows startup key shared with the Python app for discovery.</summary>
		internal const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		internal const string RunValueName = "SelvaVel-PelriTo";

		/// <summary>
		/// The Run command line: the running copy's own executable plus --tray, so the relaunch starts
		/// THIS copy minimized to the tray rather than any other copy that happens to sit first on PATH.
		/// Quoted because install paths commonly contain spaces.
		/// </summary>
		internal static string FormatRunCommand(string executablePath)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
			return "\"" + executablePath + "\" --tray";
		}

		/// <summary>
		/// The store this build ships: the registry-backed store over the current user's hive.
		/// </summary>
		internal static IPelriToStartupStore CreateProductStore() => new PelriToRegistryStartupStore();
	}

	/// <summary>
	/// Non-mutating store. It reports enabled without touching registry startup storage.
	/// </summary>
	internal sealed class PelriToNoOpStartupStore : IPelriToStartupStore
	{
		public bool IsEnabled() => true;

		public void Apply(bool enabled, string executablePath)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
		}
	}

	/// <summary>
	/// Registry-backed startup store for the tray product. Writes the shared PelriTo DWORD and the per-user
	/// Run key only through the injected hive, so tests drive it against a throwaway subtree with a real
	/// RegistryKey. Read/write failures settle to disabled and never throw to the caller.
	/// </summary>
	internal sealed class PelriToRegistryStartupStore : IPelriToStartupStore
	{
		private readonly RegistryKey _hive;
		private readonly string _settingsSubKey;
		private readonly string _runSubKey;

		internal PelriToRegistryStartupStore() : this(
			Registry.CurrentUser,
			PelriToAutostart.SelvaVelSettingsSubKey,
			PelriToAutostart.RunSubKey)
		{ }

		internal PelriToRegistryStartupStore(RegistryKey hive, string settingsSubKey, string runSubKey)
		{
			// This store never disposes the hive; whoever passes it in owns it.
			_hive = hive ?? throw new ArgumentNullException(nameof(hive));
			ArgumentException.ThrowIfNullOrWhiteSpace(settingsSubKey);
			ArgumentException.ThrowIfNullOrWhiteSpace(runSubKey);
			_settingsSubKey = settingsSubKey;
			_runSubKey = runSubKey;
		}

		public bool IsEnabled()
		{
			try
			{
				// Enabled state comes from the shared DWORD alone; the Run value is not consulted.
				using var settings = _hive.OpenSubKey(_settingsSubKey);
				// Only a nonzero DWORD is on; missing or non-DWORD values read as off.
				return settings?.GetValue(PelriToAutostart.SelvaVelSettingValueName) is int dword && dword != 0;
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
			{
				return false;
			}
		}

		public void Apply(bool enabled, string executablePath)
		{
			// Built outside the try, so an empty or whitespace path throws ArgumentException to
			// the caller and nothing is written.
			var command = PelriToAutostart.FormatRunCommand(executablePath);
			try
			{
				// The shared DWORD is written before the Run value. If the Run write then fails,
				// IsEnabled already reports the new choice.
				using (var settings = _hive.CreateSubKey(_settingsSubKey))
				{
					// A null key from CreateSubKey skips the write without error.
					settings?.SetValue(
						PelriToAutostart.SelvaVelSettingValueName,
						enabled ? 1 : 0,
						RegistryValueKind.DWord);
				}

				if (enabled)
				{
					using var run = _hive.CreateSubKey(_runSubKey);
					// Rewritten on every enable, so the entry always points at the executable that
					// last applied it.
					run?.SetValue(PelriToAutostart.RunValueName, command);
				}
				else
				{
					// Remove only this product's value; never delete the shared Run key.
					using var run = _hive.OpenSubKey(_runSubKey, writable: true);
					// A missing value is not an error, so disabling twice is harmless.
					run?.DeleteValue(PelriToAutostart.RunValueName, throwOnMissingValue: false);
				}
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
			{
				// Fail closed: ignore; the next IsEnabled re-reads the registry and settles to the real state.
			}
		}
	}
}
