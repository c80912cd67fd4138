namespace ObtaRel.StationManager.Shared.Models;

public class AlarmNotificationAttemptView
{
    public Guid Id { get; set; }

    public Guid AlarmStateId { get; set; }

    public string CustomerName { get; set; } = string.Empty;

    public string StationName { get; set; } = string.Empty;

    public StationAlarmType AlarmType { get; set; }

    public string ContactName { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public AlarmNotificationMethod NotificationMethod { get; set; }

    public string Message { get; set; } = string.Empty;

    public DateTime AttemptedUtc { get; set; }

    public bool Succeeded { get; set; }

    public string? Error { get; set; }
}
