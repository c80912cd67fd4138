using System.ComponentModel.DataAnnotations;

namespace ObtaRel.StationManager.Shared.Models;

public class LiftStation
{
    public Guid Id { get; set; }

    public Guid CustomerId { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    [Required]
    public string IpAddress { get; set; } = string.Empty;

    public string? Location { get; set; }

    public int PollingIntervalSeconds { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsInMaintenanceMode { get; set; }

    public bool AutoAcknowledgeAlarmOnHornSilence { get; set; }
}
