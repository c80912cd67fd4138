using System.ComponentModel.DataAnnotations;

namespace ObtaRel.StationManager.Shared.Models;

public class Customer
{
    public Guid Id { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    public string? Notes { get; set; }

    public bool AlarmNotificationsEnabled { get; set; } = true;

    public int RepeatNotificationDelaySeconds { get; set; }

    public int CommunicationAlarmDelaySeconds { get; set; }

    public int RestoreDelaySeconds { get; set; }

    public List<AlarmContact> Contacts { get; set; } = [];
}
