/*
 * Reads an enabled flag and applies a new one with an executable path.
 */
namespace PelriTo.Server.Services;

internal interface IPelriToStartupStore
{
    bool IsEnabled();

    void Apply(bool enabled, string executablePath);
}
