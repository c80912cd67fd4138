using Microsoft.EntityFrameworkCore;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// Calls or texts a customer's escalation contacts in order while a station alarm stays raised
/// and unacknowledged, and records every attempt.
/// </summary>
public class AlarmEscalationNotifier(IAlarmNotificationSender sender)
{
    public async Task NotifyAsync(StationManagerDbContext db, LiftStation station, DateTime now, CancellationToken cancellationToken)
    {
        if (station.IsInMaintenanceMode)
        {
            return;
        }

        Customer? customer = await db.Customers
            .AsNoTracking()
            .Include(item => item.Contacts)
            .FirstOrDefaultAsync(item => item.Id == station.CustomerId, cancellationToken);
        if (customer is null || !customer.AlarmNotificationsEnabled)
        {
            return;
        }

        AlarmContact[] steps = customer.Contacts
            .Where(contact => contact.ReceivesAlarmNotifications && !string.IsNullOrWhiteSpace(contact.Phone))
            .OrderBy(contact => contact.SortOrder)
            .ToArray();
        if (steps.Length == 0)
        {
            return;
        }

        StationAlarmState[] alarms = await db.StationAlarmStates
            .AsNoTracking()
            .Where(alarm => alarm.LiftStationId == station.Id && alarm.IsInAlarm && !alarm.IsAcknowledged)
            .ToArrayAsync(cancellationToken);

        foreach (StationAlarmState alarm in alarms)
        {
            DateTime alarmedUtc = alarm.AlarmedUtc ?? now;
            List<DateTime> attempts = await db.AlarmNotificationAttempts
                .AsNoTracking()
                .Where(attempt => attempt.StationAlarmStateId == alarm.Id && attempt.AttemptedUtc >= alarmedUtc)
                .OrderBy(attempt => attempt.AttemptedUtc)
                .Select(attempt => attempt.AttemptedUtc)
                .ToListAsync(cancellationToken);

            AlarmContact step = steps[attempts.Count % steps.Length];
            // The first step's delay has already passed when the alarm is raised; a new round
            // starts the repeat delay after the last attempt of the previous one.
            DateTime due;
            if (attempts.Count == 0)
            {
                due = alarmedUtc;
            }
            else if (attempts.Count % steps.Length == 0)
            {
                if (customer.RepeatNotificationDelaySeconds <= 0)
                {
                    continue;
                }

                due = attempts[^1].AddSeconds(customer.RepeatNotificationDelaySeconds);
            }
            else
            {
                due = attempts[^1].AddSeconds(step.DelaySeconds);
            }

            if (now < due)
            {
                continue;
            }

            var request = new AlarmNotificationRequest(
                station.Name,
                customer.Name,
                alarm.AlarmType,
                alarmedUtc,
                step.Name,
                step.Phone!,
                step.NotificationMethod);
            AlarmNotificationResult result = await sender.SendAsync(request, cancellationToken);
            db.AlarmNotificationAttempts.Add(new AlarmNotificationAttempt
            {
                StationAlarmStateId = alarm.Id,
                LiftStationId = station.Id,
                CustomerId = customer.Id,
                AlarmType = alarm.AlarmType,
                ContactName = step.Name,
                Phone = step.Phone!,
                NotificationMethod = step.NotificationMethod,
                Message = TwilioAlarmNotificationSender.BuildMessage(request),
                AttemptedUtc = now,
                Succeeded = result.Succeeded,
                Error = result.Error
            });
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
