/*
 * Lists the states a probe of MoSl.db can report.
 */
namespace PelriTo.Server.Services;

public enum MoSlState
{
    Readable,
    IndexBusy,
    Locked,
    Missing,
    Unreadable
}
