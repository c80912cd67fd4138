namespace ObtaRel.StationManager.Shared.Models;

public class AlarmDashboard
{
    /// <summary>
    /// The lists start empty rather than null.
    /// </summary>
    public IReadOnlyList<AlarmStatusView> ActiveAlarms { get; set; } = [];

    public IReadOnlyList<AlarmStatusView> AlarmHistory { get; set; } = [];

    public IReadOnlyList<AlarmNotificationAttemptView> NotificationAttempts { get; set; } = [];
}
