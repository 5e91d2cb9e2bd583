/*
 * Parses, verifies and interprets license keys, and supplies the rules and text that the session
 * and dialog code build on. A key is a prefix plus URL-safe base64 of a fixed 105-byte payload: 41
 * unsigned bytes holding a version, a product tag and issue and expiry times, then a 64-byte P-256
 * ECDSA signature over the SHA-256 hash of those 41 bytes. Verify turns a stored key into a
 * license state. The trial helpers count whole local days from an install timestamp, and small
 * predicates decide when the buy button, reminders and broadcasts apply.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SelvaVel.License;

internal static class SelvaVelLicenseInfo
{
  internal const string  Product                 = "SelvaVel";
  internal const string  Prefix                  = "MS1.";
  internal const byte    Version                 = 1;
  /// <summary>
  /// TryGetTrialDaysRemaining subtracts elapsed whole local days from this, so the install day
  /// itself reports 40.
  /// </summary>
  internal const int     TrialDays               = 40;
  internal const int     PublicKeyLength         = 64;
  internal const int     SaleIdLength            = 16;
  /// <summary>
  /// Unsigned layout: byte 0 is the version and bytes 1 to 8 are the product tag, followed by 16
  /// bytes not read here (SaleIdLength). Issue and expiry times come next as 8-byte little-endian
  /// Unix seconds at offsets 25 and 33; 1+8+16+8+8 is 41.
  /// </summary>
  internal const int     UnsignedLength          = 41;
  internal const int     SignatureLength         = 64;
  /// <summary>
  /// 41 unsigned bytes plus the 64-byte signature; at 3 bytes per 4 characters this is exactly 140
  /// base64 characters after the prefix.
  /// </summary>
  internal const int     PayloadLength           = 105;
  /// <summary>
  /// 365 days is 31,536,000 seconds; a key is rejected unless its expiry is exactly this far after
  /// its issue time.
  /// </summary>
  internal const ulong   ValidSeconds            = 365uL * 24uL * 60uL * 60uL;
  internal const string  BuyUrl                  = "https://www.daldavex.com/Buy_SelvaVel.html";
  internal const string  BuyCaption              = "Buy";
  internal const string  BuyToolTip              =
    "License for 365 days";
  internal static readonly Color BuyFill = Color.FromArgb(0x00, 0xFF, 0x00);
  internal static readonly Color BuyText = Color.Black;

  internal const string  RegistrySubKey          = @"SOFTWARE\DaldaVex\SelvaVel.x";
  internal const string  LicKeyValueName         = "LicKey";
  internal const string  FirstInstallUtcValueName= "FirstInstallUtc";
  internal const string  LastNagLocalDayValueName= "LastNagLocalDay";
  internal const string  CoversSentence =
    "One license covers SelvaVel, PelriTo, and MoVault.";
  internal const string  DialogBody =
    "is paid software. After a 40-day trial, you may continue using it. " +
    "A once-a-day reminder appears in SelvaVel and MoVault. One license " +
    "covers SelvaVel, PelriTo, and MoVault.";
  internal const string  EnterLicenseCodeLabel    = "Enter your license code:";
  internal const string  QuestionsFooter          =
    "For questions or feedback please email:  Questions@daldavex.com";
  internal const string  AcquireCaption           = "&Acquire License";
  internal const string  AcquireRenewCaption      = "&Acquire License/Renew";
  internal const string InvalidKeyMessage =
    "Your specified key is either incorrect or incomplete. " +
    "Please review the email and re-enter that license key.";
  internal const string  SaveFailedMessage        =
    "There was an error saving your license. Please restart this program " +
    "and try again.";

  internal const string BroadcastSuffix = "SELVAVEL-LICENSE-PAID";
  internal const string VersionMajorMetadataKey = "SelvaVelVersionMajor";
  internal const string TestGoodBlob =
    "MS1.AU1vU2VhcmNouPMOUVzbmUWAh7xa4tMTRgDxU2UAAAAAgCQ1ZwAAAADyrKDK9O67kaRUJthdijTTYk6FWiKxtg2DQFcvgzwyPpwd990yTGcF2cxzPszdL2OqqoWb4-sK62WsIeyovkrH";
  internal const string TestOtherProductBlob =
    "MS1.AU90aGVyUHJkjtCe73c04EK7TG76ts8ZygDxU2UAAAAAgCQ1ZwAAAADhz6quV9XyHjjVpXvZ8_RZwIksBsyO5ZOqulQ6VyOMnpnkJf57lKHDfwK1UBVOjrix6l73ZXCdMQNv96L1TdbO";

  internal static readonly byte[] ProductionPublicKey = new byte[PublicKeyLength];
  internal static readonly byte[] TestPublicKey = new byte[PublicKeyLength];

  /// <summary>
  /// Each character's index is its 6-bit value, with '-' and '_' for 62 and 63; there is no padding
  /// character, so a padded key fails decoding.
  /// </summary>
  private const string Base64Url = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
  private const int BlobCharLimit = 191;

  internal static bool ShowBuyPill(SelvaVelLicenseState state) => state != SelvaVelLicenseState.PaidInDate;
  internal static bool MayShowReminder(MoVaultLicenseMoment moment)
  {
    return moment == MoVaultLicenseMoment.UnlockedOnPurpose;
  }
  internal static bool BroadcastAfterPaste(SelvaVelLicensePasteResult result)
  {
    return result == SelvaVelLicensePasteResult.SavedPaidInDate;
  }
  internal static string BroadcastMessage(string versionMajor)
  {
    if (string.IsNullOrEmpty(versionMajor))
      throw new ArgumentException("Version major is required.",
                                  nameof(versionMajor));
    return versionMajor + BroadcastSuffix;
  }
  internal static string ReadVersionMajor(System.Reflection.Assembly assembly)
  {
    foreach (System.Reflection.AssemblyMetadataAttribute metadata in
             assembly.GetCustomAttributes<
               System.Reflection.AssemblyMetadataAttribute>())
    {
      if (string.Equals(metadata.Key,
                        VersionMajorMetadataKey,
                        StringComparison.Ordinal) &&
          !string.IsNullOrEmpty(metadata.Value))
      {
        return metadata.Value;
      }
    }
    return null;
  }
  /// <summary>
  /// Reminders never appear for an in-date license and always appear for an expired paid one,
  /// whatever the trial age; for missing or invalid keys they appear only once the trial is over.
  /// </summary>
  internal static bool NagEligible(SelvaVelLicenseState state,
                                   bool trialExpired)
  {
    if (state == SelvaVelLicenseState.PaidInDate) return false;
    if (state == SelvaVelLicenseState.PaidExpired) return true;
    return trialExpired;
  }
  /// <summary>
  /// Day strings are compared, not dates, so both should come from FormatLocalDay. An empty today
  /// never nags, and a missing record always does.
  /// </summary>
  internal static bool ShouldNagToday(string lastNagLocalDay,
                                      string todayLocalDay)
  {
    if (string.IsNullOrEmpty(todayLocalDay)) return false;
    if (string.IsNullOrEmpty(lastNagLocalDay)) return true;
    return !string.Equals(lastNagLocalDay, todayLocalDay, StringComparison.Ordinal);
  }
  internal static string FormatLocalDay(DateTime local)
  {
    return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
  }
  /// <summary>
  /// Whole seconds since the Unix epoch in UTC, with the fraction truncated; a clock set before the
  /// epoch gives 0.
  /// </summary>
  internal static ulong UnixNow()
  {
    double seconds = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
    return seconds <= 0.0 ? 0uL : (ulong)seconds;
  }
  internal static void RequireWritableValue(string name)
  {
    if (name == LicKeyValueName || name == LastNagLocalDayValueName)
      return;
    throw new ArgumentException(
        "Only LicKey and LastNagLocalDay may be written. SelvaVel owns every other value.",
        nameof(name));
  }
  /// <summary>
  /// Strips CR, LF, tab and space so that a key broken across lines or padded while pasting still
  /// parses; other characters are kept and later fail the alphabet check.
  /// </summary>
  internal static string CompactPaste(string blob)
  {
    if (string.IsNullOrEmpty(blob)) return string.Empty;
    char[] scratch = new char[blob.Length];
    int length = 0;
    foreach (char current in blob)
    {
      if (current == '\r' || current == '\n' || current == '\t' ||
          current == ' ')
        continue;
      scratch[length++] = current;
    }
    return new string(scratch, 0, length);
  }
  /// <summary>
  /// Returns Missing for null or empty input and Invalid for a malformed key or a bad signature;
  /// otherwise it returns PaidInDate or PaidExpired by comparing now with the expiry. Fields are
  /// filled only for the two paid states.
  /// </summary>
  internal static SelvaVelLicenseState Verify(string blob, ulong nowUnix,
                                              byte[] publicKey,
                                              out SelvaVelLicenseFields fields)
  {
    fields = default(SelvaVelLicenseFields);
    if (string.IsNullOrEmpty(blob)) return SelvaVelLicenseState.Missing;
    byte[] payload;
    if (!TryUnwrap(blob, out payload) ||
        !TryParseUnsigned(payload, out fields))
    {
      fields = default(SelvaVelLicenseFields);
      return SelvaVelLicenseState.Invalid;
    }
    // The supplied key is used only if it is exactly 64 bytes long; anything else, including null,
    // selects ProductionPublicKey.
    byte[] key = publicKey != null && publicKey.Length == PublicKeyLength
               ? publicKey : ProductionPublicKey;
    byte[] hash;
    // The signature covers the hash of the first 41 bytes, so the version, the tag, the unread
    // bytes and both timestamps are all covered; the signature itself starts at offset 41.
    using (SHA256 sha256 = SHA256.Create())
      hash = sha256.ComputeHash(payload, 0, UnsignedLength);
    if (!VerifySignature(hash,
                         new ReadOnlySpan<byte>(payload, UnsignedLength,
                                                SignatureLength),
                         key))
    {
      fields = default(SelvaVelLicenseFields);
      return SelvaVelLicenseState.Invalid;
    }
    // 0 means the caller gave no time, so the current clock is read.
    if (nowUnix == 0uL) nowUnix = UnixNow();
    // The comparison is strict: at exactly the expiry second, the license already counts as
    // expired.
    return nowUnix < fields.ExpiresUnix ? SelvaVelLicenseState.PaidInDate
                                       : SelvaVelLicenseState.PaidExpired;
  }
  /// <summary>
  /// Returns false, leaving daysLeft at 0, when the install timestamp is absent or malformed or
  /// cannot be converted to the zone. Example: installed on local day D and called on day D+3 gives
  /// 40 - 3 = 37; day D+40 gives 0, and later days go negative.
  /// </summary>
  internal static bool TryGetTrialDaysRemaining(string firstInstallUtc,
                                                DateTime nowLocal,
                                                out int daysLeft,
                                                TimeZoneInfo zone = null)
  {
    daysLeft = 0;
    DateTime installedUtc;
    if (!TryParseInstallerUtc(firstInstallUtc, out installedUtc))
      return false;
    if (zone == null) zone = TimeZoneInfo.Local;
    DateTime localInstalled;
    try { localInstalled = TimeZoneInfo.ConvertTimeFromUtc(installedUtc, zone); }
    catch (ArgumentException) { return false; }
    // Both ends are pinned to noon of their calendar day, so the difference is a whole number of
    // days and neither the hour of install nor the hour of the call matters.
    DateTime installDay = new DateTime(localInstalled.Year, localInstalled.Month,
                                       localInstalled.Day, 12, 0, 0);
    DateTime today =
      new DateTime(nowLocal.Year, nowLocal.Month, nowLocal.Day, 12, 0, 0);
    daysLeft = TrialDays - (int)(today - installDay).TotalDays;
    return true;
  }
  internal static string DialogIntro(string productName)
  {
    if (string.IsNullOrWhiteSpace(productName))
      throw new ArgumentException("Product name is required.", nameof(productName));
    return productName + " is paid software. After a 40-day trial, you may continue using it. " +
           "A once-a-day reminder appears in SelvaVel and MoVault. " +
           "One license covers SelvaVel, PelriTo, and MoVault.";
  }
  internal static string AcquireButtonCaption(SelvaVelLicenseState state)
  {
    return state == SelvaVelLicenseState.PaidExpired
         ? AcquireRenewCaption
         : AcquireCaption;
  }
  /// <summary>
  /// Paid states show the expiry date in the zone, with an extra sentence when expired. Otherwise a
  /// positive known trial count gives "37 days remaining in the trial.", and zero, negative or
  /// unknown counts report that the trial has ended.
  /// </summary>
  internal static string BuildDialogText(string productName,
                                         SelvaVelLicenseState state,
                                         ulong expiresUnix,
                                         bool trialKnown, int trialDaysLeft,
                                         TimeZoneInfo zone = null)
  {
    string status;
    if (state == SelvaVelLicenseState.PaidInDate ||
        state == SelvaVelLicenseState.PaidExpired)
    {
      string through = FormatPaidThroughDate(expiresUnix, zone);
      status = state == SelvaVelLicenseState.PaidInDate
             ? ("Paid through " + through + ".")
             : ("Paid through " + through + ". This license has expired.");
    }
    else if (trialKnown && trialDaysLeft > 0)
    {
      status = $"{trialDaysLeft} days remaining in the trial.";
    }
    else
    {
      status = "The trial has ended.";
    }
    return DialogIntro(productName) + Environment.NewLine +
           Environment.NewLine + status;
  }
  /// <summary>
  /// Converts expiry seconds to a calendar date in the zone (local by default), formatted
  /// invariantly as yyyy-MM-dd.
  /// </summary>
  internal static string FormatPaidThroughDate(ulong expiresUnix,
                                               TimeZoneInfo zone = null)
  {
    if (zone == null) zone = TimeZoneInfo.Local;
    DateTime utc = DateTime.SpecifyKind(
        DateTime.UnixEpoch.AddSeconds(expiresUnix), DateTimeKind.Utc);
    DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
    return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
  }
  internal static void OpenBuyPage() =>
    Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true });

  /// <summary>
  /// Accepts only the exact 20-character form yyyy-MM-ddTHH:mm:ssZ with a digit in every other
  /// position; an impossible date such as month 13 makes the DateTime constructor throw, which
  /// reports false.
  /// </summary>
  private static bool TryParseInstallerUtc(string text, out DateTime utc)
  {
    utc = default(DateTime);
    if (text == null || text.Length != 20 ||
        text[4] != '-' || text[7] != '-' || text[10] != 'T' ||
        text[13] != ':' || text[16] != ':' || text[19] != 'Z')
      return false;
    for (int i = 0; i < text.Length; i++)
    {
      if (i == 4 || i == 7 || i == 10 || i == 13 ||
          i == 16 || i == 19) continue;
      if (text[i] < '0' || text[i] > '9') return false;
    }
    try
    {
      int year = int.Parse(text.AsSpan(0, 4), CultureInfo.InvariantCulture);
      int month = int.Parse(text.AsSpan(5, 2), CultureInfo.InvariantCulture);
      int day = int.Parse(text.AsSpan(8, 2), CultureInfo.InvariantCulture);
      int hour = int.Parse(text.AsSpan(11, 2), CultureInfo.InvariantCulture);
      int minute = int.Parse(text.AsSpan(14, 2), CultureInfo.InvariantCulture);
      int second = int.Parse(text.AsSpan(17, 2), CultureInfo.InvariantCulture);
      utc = new DateTime(year, month, day, hour, minute, second,
                         DateTimeKind.Utc);
      return true;
    }
    catch (ArgumentOutOfRangeException) { return false; }
  }
  private static bool TryUnwrap(string blob, out byte[] payload)
  {
    payload = Array.Empty<byte>();
    string compact = CompactPaste(blob);
    if (compact.Length < 8 || compact.Length > BlobCharLimit ||
        !compact.StartsWith(Prefix, StringComparison.Ordinal))
      return false;
    int encodedLength = compact.Length - Prefix.Length;
    // No padding is accepted, so the encoded part must be whole 4-character groups; only 140
    // characters decode to the 105 bytes checked below.
    if ((encodedLength % 4) != 0) return false;
    byte[] decoded = new byte[(encodedLength / 4) * 3];
    int output = 0;
    for (int index = Prefix.Length; index < compact.Length; index += 4)
    {
      int a = Base64Url.IndexOf(compact[index]);
      int b = Base64Url.IndexOf(compact[index + 1]);
      int c = Base64Url.IndexOf(compact[index + 2]);
      int d = Base64Url.IndexOf(compact[index + 3]);
      if (a < 0 || b < 0 || c < 0 || d < 0) return false;
      // Each group packs four 6-bit values into three bytes. Example: "AQID" gives 0, 16, 8 and 3,
      // producing bytes 1, 2 and 3.
      decoded[output++] = (byte)((a << 2) | (b >> 4));
      decoded[output++] = (byte)(((b & 0x0f) << 4) | (c >> 2));
      decoded[output++] = (byte)(((c & 0x03) << 6) | d);
    }
    // Any length other than the fixed payload is rejected, so shorter or longer well-formed keys
    // fail here.
    if (output != PayloadLength) return false;
    payload = decoded;
    return true;
  }
  /// <summary>
  /// Checks only structure (version byte, product tag and the exact validity period); Verify checks
  /// the signature afterwards.
  /// </summary>
  private static bool TryParseUnsigned(byte[] payload,
                                       out SelvaVelLicenseFields fields)
  {
    fields = default(SelvaVelLicenseFields);
    if (payload.Length < UnsignedLength || payload[0] != Version)
      return false;
    if (!new ReadOnlySpan<byte>(payload, 1, 8).
          SequenceEqual("SelvaVel"u8))
      return false;
    ulong issuedUnix = ReadU64Le(payload.AsSpan(25, 8));
    ulong expiresUnix = ReadU64Le(payload.AsSpan(33, 8));
    if (expiresUnix != issuedUnix + ValidSeconds) return false;
    fields = new SelvaVelLicenseFields(issuedUnix, expiresUnix);
    return true;
  }
  /// <summary>
  /// Byte i supplies bits 8i to 8i+7. Example: bytes 01 02 followed by zeros give 0x0201, which is
  /// 513.
  /// </summary>
  private static ulong ReadU64Le(ReadOnlySpan<byte> bytes)
  {
    ulong value = 0uL;
    for (int index = 0; index < 8; index++)
      value |= ((ulong)bytes[index]) << (8 * index);
    return value;
  }
  /// <summary>
  /// The public key is the raw 32-byte X and 32-byte Y coordinates of a P-256 point, and the
  /// signature is r followed by s at 32 bytes each; wrong lengths fail before any cryptographic
  /// call.
  /// </summary>
  private static bool VerifySignature(ReadOnlySpan<byte> hash,
                                      ReadOnlySpan<byte> signature,
                                      ReadOnlySpan<byte> publicKey)
  {
    if (hash.Length != SHA256.HashSizeInBytes ||
        signature.Length != SignatureLength ||
        publicKey.Length != PublicKeyLength)
      return false;
    try
    {
      var parameters = new ECParameters
      {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint
        {
          X = publicKey.Slice(0, 32).ToArray(),
          Y = publicKey.Slice(32).ToArray(),
        },
      };
      using (var key = ECDsa.Create(parameters))
        return key.VerifyHash(hash, signature,
                              DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
    catch (CryptographicException)
    {
      // Key material the platform rejects, such as a point not on the curve, raises
      // CryptographicException and counts as a failed check.
      return false;
    }
  }
}

/// <summary>
/// Timestamps from a parsed key, in Unix seconds; Verify leaves the default of zeros for every
/// state except the two paid ones.
/// </summary>
internal readonly struct SelvaVelLicenseFields
{
  internal SelvaVelLicenseFields(ulong issuedUnix, ulong expiresUnix)
  {
    IssuedUnix = issuedUnix;
    ExpiresUnix = expiresUnix;
  }
  internal ulong IssuedUnix { get; }
  internal ulong ExpiresUnix { get; }
}
