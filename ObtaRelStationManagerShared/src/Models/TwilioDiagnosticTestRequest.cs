namespace ObtaRel.StationManager.Shared.Models;

public class TwilioDiagnosticTestRequest
{
    public string ToPhoneNumber { get; set; } = string.Empty;

    public AlarmNotificationMethod Method { get; set; }
}
