namespace ObtaRel.StationManager.Shared.Models;

public enum AlarmNotificationMethod
{
    Text,
    /// <summary>
    /// Only Call makes the sender place a voice call; every other value is sent as a text.
    /// </summary>
    Call
}
