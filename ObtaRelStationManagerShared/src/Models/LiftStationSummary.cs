namespace ObtaRel.StationManager.Shared.Models;

public class LiftStationSummary
{
    public Guid Id { get; set; }

    public Guid CustomerId { get; set; }

    public string CustomerName { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public string? Location { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsLicensed { get; set; }

    public bool IsInMaintenanceMode { get; set; }

    public int PollingIntervalSeconds { get; set; }

    public bool AutoAcknowledgeAlarmOnHornSilence { get; set; }

    public DateTime? LastPollUtc { get; set; }

    public bool LastPollSucceeded { get; set; }

    public string? LastPollError { get; set; }
}
