/*
 * Turns probe results into one health status. MoSl.db is probed first and PelriTo.db's write lock
 * second, and both results feed the status string and the flags.
 */
namespace PelriTo.Server.Services;

internal static class PelriToHealth
{
    /// <summary>
    /// This wire name is used only when MoSl.db is Readable. Any other MoSl state takes precedence
    /// and is reported by its own name.
    /// </summary>
    internal const string PelriToDbUnwritable = "pelrito_db_unwritable";

    /// <summary>"ok" when MoSl.db reads and PelriTo.db writes, else the failing part's wire name.</summary>
    internal static string StatusFor(MoSlState moSlState, bool pelriToWritable) => moSlState switch
    {
        MoSlState.Readable => pelriToWritable ? "ok" : PelriToDbUnwritable,
        _ => MoSlDatabase.ToWireName(moSlState)
    };

    internal static async Task<DashboardHealth> ProbeAsync(MoSlDatabase moSl, PelriToRepository repository)
    {
        MoSlState state = await moSl.ProbeAsync();
        bool writable = repository.CheckWritable();
        return new DashboardHealth(
            StatusFor(state, writable),
            state == MoSlState.Readable,
            state == MoSlState.IndexBusy,
            writable);
    }
}
