namespace ObtaRel.StationManager.Shared.Models;

public class AlarmContact
{
    public Guid Id { get; set; }

    public Guid CustomerId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? Phone { get; set; }

    public AlarmNotificationMethod NotificationMethod { get; set; }

    public int DelaySeconds { get; set; }

    public int SortOrder { get; set; }

    public bool ReceivesAlarmNotifications { get; set; } = true;
}
