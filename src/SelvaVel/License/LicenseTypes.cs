namespace SelvaVel.License;

internal interface ISelvaVelLicenseStore
{
  string Read(string name);
  void Write(string name, string value);
}

/// <summary>
/// Paid licences are split by whether they are still in date.
/// </summary>
internal enum SelvaVelLicenseState
{
  Missing,
  Invalid,
  PaidInDate,
  PaidExpired
}

internal enum MoVaultLicenseMoment
{
  UnlockedOnPurpose
}

internal enum SelvaVelLicensePasteResult
{
  SavedPaidInDate
}
