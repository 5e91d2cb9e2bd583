/*
 * Immutable record with value equality, holding a status string and three boolean health flags.
 */
namespace PelriTo.Server.Services;

internal sealed record DashboardHealth(string Status, bool MoSlReadable, bool MoSlIndexBusy, bool PelriToWritable);
