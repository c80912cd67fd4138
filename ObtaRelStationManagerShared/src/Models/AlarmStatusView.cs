namespace ObtaRel.StationManager.Shared.Models;

public class AlarmStatusView
{
    public Guid AlarmStateId { get; set; }

    public Guid LiftStationId { get; set; }

    public string StationName { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public bool CustomerAlarmNotificationsEnabled { get; set; }

    public StationAlarmType AlarmType { get; set; }

    public bool IsConditionActive { get; set; }

    public bool IsInAlarm { get; set; }

    public bool IsSilenced { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime? ConditionChangedUtc { get; set; }

    public DateTime? AlarmedUtc { get; set; }

    public DateTime? RestoredUtc { get; set; }

    public DateTime LastEvaluatedUtc { get; set; }

    public int NotificationCount { get; set; }

    public DateTime? LastNotificationAttemptUtc { get; set; }

    public bool? LastNotificationSucceeded { get; set; }

    public string? LastNotificationError { get; set; }
}
