namespace ObtaRel.StationManager.Shared.Models;

public class AlarmNotificationAttempt
{
    public Guid Id { get; set; }

    public Guid StationAlarmStateId { get; set; }

    public Guid LiftStationId { get; set; }

    public Guid CustomerId { get; set; }

    public StationAlarmType AlarmType { get; set; }

    public string ContactName { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public AlarmNotificationMethod NotificationMethod { get; set; }

    public string Message { get; set; } = string.Empty;

    public DateTime AttemptedUtc { get; set; }

    public bool Succeeded { get; set; }

    public string? Error { get; set; }
}
