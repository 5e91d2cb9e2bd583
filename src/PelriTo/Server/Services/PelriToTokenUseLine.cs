/*
 * Carries a token's use history as display strings, with two named labels for its role.
 */
namespace PelriTo.Server.Services;

/// <summary>A <see cref="PelriToTokenUse"/> formatted for display.</summary>
internal readonly record struct PelriToTokenUseLine(string Role, string Activated, string LastUse, int RequestCount)
{
    /// <summary>
    /// Role is a plain string, so it is not limited to these two labels.
    /// </summary>
    internal const string CurrentRole = "Current";
    internal const string PreviousRole = "Previous";
}
