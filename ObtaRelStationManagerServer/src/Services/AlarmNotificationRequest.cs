using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

public sealed record AlarmNotificationRequest(
    string StationName,
    string CustomerName,
    StationAlarmType AlarmType,
    DateTime AlarmedUtc,
    string ContactName,
    string Phone,
    AlarmNotificationMethod Method);
