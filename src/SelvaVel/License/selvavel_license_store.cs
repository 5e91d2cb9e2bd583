/*
 * Provides two stores for license values: one backed by a registry subkey, and one in memory that
 * also logs each write for inspection. Both refuse any name that RequireWritableValue does not
 * allow, and they check it before touching storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace SelvaVel.License;

internal sealed class RegistryLicenseStore : ISelvaVelLicenseStore
{
  private readonly RegistryKey _hive;
  private readonly string _subKey;

  internal RegistryLicenseStore(RegistryKey hive, string subKey)
  {
    _hive = hive ?? throw new ArgumentNullException(nameof(hive));
    if (string.IsNullOrWhiteSpace(subKey))
      throw new ArgumentException("A registry subkey is required.",
                                  nameof(subKey));
    _subKey = subKey;
  }

  internal static RegistryLicenseStore Production() =>
    new RegistryLicenseStore(Registry.CurrentUser,
                            SelvaVelLicenseInfo.RegistrySubKey);

  public string Read(string name)
  {
    try
    {
      // The key is opened read-only. A missing subkey, a non-string value, or an access or I/O
      // error all give null, so readers treat each of them as an absent value.
      using (RegistryKey key = _hive.OpenSubKey(_subKey, writable: false))
        return key?.GetValue(name) as string;
    }
    catch (Exception ex) when (ex is SecurityException ||
                               ex is UnauthorizedAccessException ||
                               ex is IOException)
    {
      return null;
    }
  }

  public void Write(string name, string value)
  {
    SelvaVelLicenseInfo.RequireWritableValue(name);
    // CreateSubKey opens or creates the subkey for writing; unlike Read, exceptions here reach the
    // caller, and TryOfferReminder catches the I/O, access and security ones.
    using (RegistryKey key = _hive.CreateSubKey(_subKey))
    {
      if (key == null) return;
      key.SetValue(name, value, RegistryValueKind.String);
    }
  }
}

internal readonly record struct LicenseStoreWrite(string Name,
                                                  string Value);

internal sealed class MemoryLicenseStore : ISelvaVelLicenseStore
{
  private readonly Dictionary<string, string> _values =
    new Dictionary<string, string>(StringComparer.Ordinal);

  internal List<LicenseStoreWrite> Writes { get; } =
    new List<LicenseStoreWrite>();

  /// <summary>
  /// Seed skips both the name check and the write log, so tests can preset any value, including the
  /// install timestamp.
  /// </summary>
  internal void Seed(string name, string value) => _values[name] = value;

  public string Read(string name)
  {
    return _values.TryGetValue(name, out string value) ? value : null;
  }

  public void Write(string name, string value)
  {
    SelvaVelLicenseInfo.RequireWritableValue(name);
    Writes.Add(new LicenseStoreWrite(name, value));
    _values[name] = value;
  }
}
