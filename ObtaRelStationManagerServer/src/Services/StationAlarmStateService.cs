/*
 * Turns the result of one station poll into stored alarm state, one row per station and alarm
 * type. EvaluateStationPollAsync derives delays from the station's customer and its first alarm
 * contact. It evaluates the communication alarm on every poll, but evaluates the station-condition
 * alarm only when the poll succeeded and reported a light state. All changes are committed by a
 * single SaveChangesAsync at the end. EvaluateAsync raises an alarm only after its condition has
 * held for a delay, and restores it only after the condition has stayed clear for another delay.
 */
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaRel.StationManager.Server.Services;

public class StationAlarmStateService
{
    public async Task EvaluateStationPollAsync(
        StationManagerDbContext db,
        LiftStation station,
        DateTime evaluatedUtc,
        bool pollSucceeded,
        bool? lightActive,
        bool? hornActive,
        CancellationToken cancellationToken)
    {
        Customer? customer = await db.Customers
            .AsNoTracking()
            .Include(item => item.Contacts)
            .FirstOrDefaultAsync(item => item.Id == station.CustomerId, cancellationToken);
        // The station-condition delay is the DelaySeconds of the lowest-SortOrder contact that
        // receives alarm notifications; with no customer or no such contact it is 60 seconds.
        int firstContactDelay = customer?.Contacts
            .Where(contact => contact.ReceivesAlarmNotifications)
            .OrderBy(contact => contact.SortOrder)
            .Select(contact => (int?)contact.DelaySeconds)
            .FirstOrDefault() ?? 60;
        TimeSpan stationConditionFirstStep = TimeSpan.FromSeconds(firstContactDelay);
        // A zero or negative delay is used as is, so the alarm is raised on the first failed poll.
        TimeSpan communicationDelay = TimeSpan.FromSeconds(customer?.CommunicationAlarmDelaySeconds ?? 60);
        // A restore delay of zero or less falls back to 60 seconds.
        int restoreDelay = customer?.RestoreDelaySeconds is > 0 ? customer.RestoreDelaySeconds : 60;
        TimeSpan restore = TimeSpan.FromSeconds(restoreDelay);

        await EvaluateAsync(db, station, StationAlarmType.Communication, !pollSucceeded,
            false, communicationDelay, restore, evaluatedUtc,
            cancellationToken);
        // A failed poll or a missing light reading leaves the station-condition state untouched,
        // including its timing.
        if (pollSucceeded && lightActive.HasValue)
        {
            await EvaluateAsync(
                db,
                station,
                StationAlarmType.StationCondition,
                lightActive.Value,
                lightActive.Value && hornActive == false,
                stationConditionFirstStep,
                restore,
                evaluatedUtc,
                cancellationToken);
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task EvaluateAsync(
        StationManagerDbContext db,
        LiftStation station,
        StationAlarmType alarmType,
        bool conditionActive,
        bool isSilenced,
        TimeSpan firstStepDelay,
        TimeSpan restoreDelay,
        DateTime evaluatedUtc,
        CancellationToken cancellationToken)
    {
        var state = await db.StationAlarmStates.FirstOrDefaultAsync(
            item => item.LiftStationId == station.Id && item.AlarmType == alarmType,
            cancellationToken);
        if (state is null)
        {
            state = new StationAlarmState
            {
                LiftStationId = station.Id,
                AlarmType = alarmType,
                ConditionChangedUtc = evaluatedUtc
            };
            db.StationAlarmStates.Add(state);
        }

        // ConditionChangedUtc moves only on a transition, so elapsed below measures how long the
        // current condition has held without interruption.
        if (state.IsConditionActive != conditionActive)
        {
            state.IsConditionActive = conditionActive;
            state.ConditionChangedUtc = evaluatedUtc;
        }
        state.LastEvaluatedUtc = evaluatedUtc;

        // During maintenance, condition transitions are still tracked, so once maintenance ends
        // the delay counts from the last transition and can raise the alarm immediately.
        if (station.IsInMaintenanceMode)
        {
            state.IsInAlarm = false;
            state.IsSilenced = false;
            state.IsAcknowledged = false;
            state.AlarmedUtc = null;
            state.RestoredUtc = conditionActive ? null : evaluatedUtc;
            return;
        }

        // Example: a condition that turned active at 10:00:00 with a 60-second first step is
        // raised by the first poll at or after 10:01:00.
        TimeSpan elapsed = evaluatedUtc - (state.ConditionChangedUtc ?? evaluatedUtc);
        if (conditionActive)
        {
            state.RestoredUtc = null;
            state.IsSilenced = isSilenced;
            // Auto-acknowledge only sets the flag; a later unsilenced poll does not clear it while
            // the condition stays active.
            if (station.AutoAcknowledgeAlarmOnHornSilence && isSilenced)
            {
                state.IsAcknowledged = true;
            }

            // AlarmedUtc records the moment the alarm was raised and is not moved by later polls.
            if (!state.IsInAlarm && elapsed >= firstStepDelay)
            {
                state.IsInAlarm = true;
                state.AlarmedUtc = evaluatedUtc;
            }
            return;
        }

        state.IsSilenced = false;
        // An acknowledgement applies only to the current transient problem. Once
        // the source resolves, the stored alarm is still incomplete until its
        // restore delay has elapsed. Preserve a manual acknowledgement during
        // that brief restore countdown.
        if (!state.IsInAlarm)
        {
            state.IsAcknowledged = false;
        }

        // Example: a condition cleared at 10:05:00 with a 60-second restore delay is restored on
        // the first poll at or after 10:06:00; if it reactivates first, the alarm stays raised
        // with its original AlarmedUtc.
        if (state.IsInAlarm && elapsed >= restoreDelay)
        {
            state.IsInAlarm = false;
            state.IsAcknowledged = false;
            state.RestoredUtc = evaluatedUtc;
            state.AlarmedUtc = null;
        }
    }
}
