namespace PelriTo.Server.Services;

/// <summary>Одно направление использования родового/прежнего рабочего токена в серверной статистике: кто и когда.</summary>
internal sealed record PelriToTokenUse(string Token, DateTime? ActivatedUtc, DateTime? LastUseUtc, int RequestCount = 0);
