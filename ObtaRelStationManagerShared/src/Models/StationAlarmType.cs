namespace ObtaRel.StationManager.Shared.Models;

public enum StationAlarmType
{
    Communication,
    StationCondition,
    PumpCharacterization
}
