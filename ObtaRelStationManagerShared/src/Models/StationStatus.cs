namespace ObtaRel.StationManager.Shared.Models;

public class StationStatus
{
    public Guid LiftStationId { get; set; }

    public string StationName { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public bool CustomerAlarmNotificationsEnabled { get; set; }

    public string IpAddress { get; set; } = string.Empty;

    public bool IsEnabled { get; set; }

    public bool IsLicensed { get; set; }

    public bool IsInMaintenanceMode { get; set; }

    public DateTime? LastPollUtc { get; set; }

    public bool LastPollSucceeded { get; set; }

    public string? LastPollError { get; set; }

    public int PollDurationMilliseconds { get; set; }

    public Guid? StationAlarmStateId { get; set; }

    public bool IsStationAlarmActive { get; set; }

    public bool IsStationAlarmSilenced { get; set; }

    public bool IsStationAlarmAcknowledged { get; set; }

    public Guid? CommunicationAlarmStateId { get; set; }

    public bool IsCommunicationDown { get; set; }

    public bool IsCommunicationAlarmActive { get; set; }

    public bool IsCommunicationAlarmAcknowledged { get; set; }

    public DateTime? LastNotificationAttemptUtc { get; set; }

    public bool? LastNotificationSucceeded { get; set; }

    public string? LastNotificationError { get; set; }

    public IReadOnlyList<StationTagValue> Tags { get; set; } = [];
}
