namespace PelriTo.Server.Services;

/// <summary>Преобразованный для показа срез <see cref="PelriToTokenUse"/>.</summary>
internal readonly record struct PelriToTokenUseLine(string Role, string Activated, string LastUse, int RequestCount)
{
   internal const string CurrentRole = "Current";
   internal const string PreviousRole = "Previous";
}
