/*
 * Contract for sending one alarm notification and reporting its outcome.
 */
namespace ObtaRel.StationManager.Server.Services;

public interface IAlarmNotificationSender
{
    Task<AlarmNotificationResult> SendAsync(AlarmNotificationRequest request, CancellationToken cancellationToken);
}
