namespace ObtaRel.StationManager.Shared.Models;

public class StationAlarmState
{
    public Guid Id { get; set; }

    public Guid LiftStationId { get; set; }

    public StationAlarmType AlarmType { get; set; }

    public bool IsConditionActive { get; set; }

    public bool IsInAlarm { get; set; }

    public bool IsSilenced { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime? ConditionChangedUtc { get; set; }

    public DateTime? AlarmedUtc { get; set; }

    public DateTime? RestoredUtc { get; set; }

    public DateTime LastEvaluatedUtc { get; set; }
}
