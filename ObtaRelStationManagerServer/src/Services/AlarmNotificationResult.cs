namespace ObtaRel.StationManager.Server.Services;

public sealed record AlarmNotificationResult(bool Succeeded, string? Error);
