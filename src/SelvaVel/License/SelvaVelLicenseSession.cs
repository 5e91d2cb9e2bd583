/*
 * Holds the license state read from a store and decides whether the once-a-day purchase reminder
 * should appear. Refresh reads the stored key and verifies it against the injected clock and
 * public key. DialogText and TryOfferReminder both refresh first, so State and ExpiresUnix match
 * the store at each call. The reminder is checked in order against the caller's moment, the
 * license state and trial age, and the last reminder day, and today is recorded before it returns
 * true.
 */
using System;
using System.IO;
using System.Security;

namespace SelvaVel.License;

internal sealed class SelvaVelLicenseSession
{
  private readonly ISelvaVelLicenseStore _store;
  private readonly bool _offersReminder;
  private readonly byte[] _publicKey;
  /// <summary>
  /// Both clocks can be injected so tests can fix the time; null falls back to the system clocks.
  /// </summary>
  private readonly Func<ulong> _unixNow;
  private readonly Func<DateTime> _localNow;

  internal SelvaVelLicenseSession(ISelvaVelLicenseStore store,
                                  bool offersReminder,
                                  byte[] publicKey = null,
                                  Func<ulong> unixNow = null,
                                  Func<DateTime> localNow = null)
  {
    _store = store ?? throw new ArgumentNullException(nameof(store));
    _offersReminder = offersReminder;
    _publicKey = publicKey;
    _unixNow = unixNow ?? (Func<ulong>)SelvaVelLicenseInfo.UnixNow;
    _localNow = localNow ?? (() => DateTime.Now);
  }

  internal bool OffersReminder => _offersReminder;
  internal SelvaVelLicenseState State { get; private set; }
  internal ulong ExpiresUnix { get; private set; }
  internal bool ShowBuyPill =>
    SelvaVelLicenseInfo.ShowBuyPill(State);

  internal void Refresh()
  {
    string blob = _store.Read(SelvaVelLicenseInfo.LicKeyValueName);
    State = SelvaVelLicenseInfo.Verify(blob, _unixNow(), _publicKey,
                                       out SelvaVelLicenseFields fields);
    // Expiry is kept only for verified paid keys; Verify clears fields otherwise, so the other
    // states report 0.
    ExpiresUnix = State == SelvaVelLicenseState.PaidInDate ||
                  State == SelvaVelLicenseState.PaidExpired
                ? fields.ExpiresUnix : 0uL;
  }

  internal string DialogText(string productName)
  {
    Refresh();
    bool known = SelvaVelLicenseInfo.TryGetTrialDaysRemaining(
        _store.Read(SelvaVelLicenseInfo.FirstInstallUtcValueName),
        _localNow(),
        out int daysLeft);
    return SelvaVelLicenseInfo.BuildDialogText(productName, State,
                                               ExpiresUnix, known, daysLeft);
  }

  internal bool TryOfferReminder(MoVaultLicenseMoment moment)
  {
    if (!_offersReminder ||
        !SelvaVelLicenseInfo.MayShowReminder(moment))
      return false;

    Refresh();
    bool trialKnown =
      SelvaVelLicenseInfo.TryGetTrialDaysRemaining(
          _store.Read(SelvaVelLicenseInfo.FirstInstallUtcValueName),
          _localNow(),
          out int trialDaysLeft);
    // A missing or unparsable install date counts as an expired trial. Example: 40 days are left
    // on the install day and 0 on day 40, which already counts as expired.
    bool trialExpired = !trialKnown || trialDaysLeft <= 0;
    if (!SelvaVelLicenseInfo.NagEligible(State, trialExpired))
      return false;

    string today =
      SelvaVelLicenseInfo.FormatLocalDay(_localNow());
    string lastDay =
      _store.Read(SelvaVelLicenseInfo.LastNagLocalDayValueName);
    if (!SelvaVelLicenseInfo.ShouldNagToday(lastDay, today))
      return false;

    // Today is recorded before reporting true; if the write fails, the reminder is skipped, so a
    // store that cannot be written does not raise a reminder on every unlock.
    try
    {
      _store.Write(SelvaVelLicenseInfo.LastNagLocalDayValueName, today);
    }
    catch (Exception ex) when (ex is IOException ||
                               ex is UnauthorizedAccessException ||
                               ex is SecurityException)
    {
      return false;
    }
    return true;
  }
}
