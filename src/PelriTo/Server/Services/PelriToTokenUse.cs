namespace PelriTo.Server.Services;

/// <summary>One whole-index token in the use history: when it became current, when it was last presented, and how many requests it served.</summary>
internal sealed record PelriToTokenUse(string Token, DateTime? ActivatedUtc, DateTime? LastUseUtc, int RequestCount = 0);
