namespace ObtaRel.StationManager.Shared.Models;

public class StationPollSnapshot
{
    public Guid Id { get; set; }

    public Guid LiftStationId { get; set; }

    public DateTime? LastPollUtc { get; set; }

    public bool LastPollSucceeded { get; set; }

    public string? LastPollError { get; set; }

    public int PollDurationMilliseconds { get; set; }
}
