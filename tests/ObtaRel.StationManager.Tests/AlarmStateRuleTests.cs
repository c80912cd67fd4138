using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Tests;

/// <summary>
/// The alarm rules that polling rests on, evaluated as a poll would hand them over.
/// </summary>
public class AlarmStateRuleTests
{
    /// <summary>
    /// A fixed start lets each poll below be read as seconds after it.
    /// </summary>
    private static readonly DateTime Start = new(2026, 12, 13, 8, 0, 0);
    private readonly StationAlarmStateService service = new();

    private static (StationManagerDbContext Db, LiftStation Station) Setup(Action<Customer>? configure = null, Action<LiftStation>? configureStation = null)
    {
        var db = TestDatabase.Create();
        // Restore takes 120 seconds and the communication alarm 45. "Off duty" receives nothing,
        // so its 5-second delay never applies and Dana's 20 seconds decide when the station alarm
        // is raised.
        var customer = new Customer { Id = Guid.NewGuid(), Name = "Riverside Utilities", RestoreDelaySeconds = 120, CommunicationAlarmDelaySeconds = 45 };
        customer.Contacts.Add(new AlarmContact { Name = "Off duty", ReceivesAlarmNotifications = false, DelaySeconds = 5 });
        customer.Contacts.Add(new AlarmContact { Name = "Dana", DelaySeconds = 20, SortOrder = 1 });
        configure?.Invoke(customer);
        var station = new LiftStation { Id = Guid.NewGuid(), CustomerId = customer.Id, Name = "North", IpAddress = "unused", IsEnabled = true };
        configureStation?.Invoke(station);
        db.AddRange(customer, station);
        db.SaveChanges();
        return (db, station);
    }

    /// <summary>
    /// Hands over a successful poll at Start plus the given seconds. Horn defaults to true, a horn
    /// that is still sounding, so nothing counts as silenced.
    /// </summary>
    private Task LightAsync(StationManagerDbContext db, LiftStation station, int seconds, bool light, bool? horn = true)
    {
        return service.EvaluateStationPollAsync(db, station, Start.AddSeconds(seconds), true, light, horn, CancellationToken.None);
    }

    private static StationAlarmState State(StationManagerDbContext db, StationAlarmType type)
    {
        // Single holds because each test has its own database with one station.
        return db.StationAlarmStates.Single(state => state.AlarmType == type);
    }

    [Fact]
    public async Task StationAlarmWaitsForTheFirstReceivingContactsDelayAndTheRestoreDelay()
    {
        var (db, station) = Setup();
        using var _ = db;

        await LightAsync(db, station, 0, light: true);
        await LightAsync(db, station, 19, light: true);
        Assert.False(State(db, StationAlarmType.StationCondition).IsInAlarm);
        await LightAsync(db, station, 20, light: true);
        Assert.Equal(Start.AddSeconds(20), State(db, StationAlarmType.StationCondition).AlarmedUtc);

        // The light going out starts the restore countdown; coming back restarts it.
        await LightAsync(db, station, 30, light: false);
        await LightAsync(db, station, 100, light: true);
        await LightAsync(db, station, 110, light: false);
        // The light went out again at 110, and 110 + 120 = 230, so one second short the alarm is
        // still up.
        await LightAsync(db, station, 229, light: false);
        var state = State(db, StationAlarmType.StationCondition);
        Assert.Equal((true, Start.AddSeconds(20)), (state.IsInAlarm, state.AlarmedUtc));

        await LightAsync(db, station, 230, light: false);
        state = State(db, StationAlarmType.StationCondition);
        Assert.Equal((false, null, Start.AddSeconds(230)), (state.IsInAlarm, state.AlarmedUtc, state.RestoredUtc));
    }

    [Fact]
    public async Task CommunicationAlarmUsesTheCustomersDelayAndAFailedPollLeavesTheStationConditionAlone()
    {
        var (db, station) = Setup(customer => customer.RestoreDelaySeconds = 0);
        using var _ = db;

        await LightAsync(db, station, 0, light: true);
        await service.EvaluateStationPollAsync(db, station, Start.AddSeconds(10), false, null, null, CancellationToken.None);
        // The failures began at 10, and 10 + 45 = 55, so at 54 there is no alarm yet.
        await service.EvaluateStationPollAsync(db, station, Start.AddSeconds(54), false, null, null, CancellationToken.None);
        Assert.False(State(db, StationAlarmType.Communication).IsInAlarm);
        await service.EvaluateStationPollAsync(db, station, Start.AddSeconds(55), false, null, null, CancellationToken.None);
        Assert.True(State(db, StationAlarmType.Communication).IsInAlarm);
        // A failed poll carries no light reading, so the condition keeps its state and time from
        // the poll at 0.
        Assert.Equal((true, Start), (State(db, StationAlarmType.StationCondition).IsConditionActive, State(db, StationAlarmType.StationCondition).ConditionChangedUtc));

        // A restore delay of 0 falls back to 60 seconds.
        await LightAsync(db, station, 60, light: true);
        // The good poll at 60 starts the restore, and 60 + 60 = 120.
        await LightAsync(db, station, 119, light: true);
        Assert.True(State(db, StationAlarmType.Communication).IsInAlarm);
        await LightAsync(db, station, 120, light: true);
        Assert.False(State(db, StationAlarmType.Communication).IsInAlarm);
    }

    [Fact]
    public async Task MaintenanceHoldsAlarmsBackUntilItEnds()
    {
        var (db, station) = Setup(configureStation: station => station.IsInMaintenanceMode = true);
        using var _ = db;

        await LightAsync(db, station, 0, light: true);
        await LightAsync(db, station, 300, light: true);
        Assert.False(State(db, StationAlarmType.StationCondition).IsInAlarm);

        // The light has been on since 0, so the delay is long over and the alarm takes the time of
        // this poll, 301.
        station.IsInMaintenanceMode = false;
        await LightAsync(db, station, 301, light: true);
        Assert.Equal((true, Start.AddSeconds(301)), (State(db, StationAlarmType.StationCondition).IsInAlarm, State(db, StationAlarmType.StationCondition).AlarmedUtc));
    }

    /// <summary>
    /// A horn that is off while the light is on counts as silenced; an unknown horn (null) does
    /// not. Only stations set to auto-acknowledge turn that silence into an acknowledgement.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true)]
    [InlineData(false, false, true, false)]
    [InlineData(true, null, false, false)]
    public async Task HornSilenceAcknowledgesOnlyWhereTheStationSaysSo(bool autoAcknowledge, bool? horn, bool silenced, bool acknowledged)
    {
        var (db, station) = Setup(configureStation: station => station.AutoAcknowledgeAlarmOnHornSilence = autoAcknowledge);
        using var _ = db;

        await LightAsync(db, station, 0, light: true, horn);
        await LightAsync(db, station, 20, light: true, horn);

        var state = State(db, StationAlarmType.StationCondition);
        Assert.Equal((true, silenced, acknowledged), (state.IsInAlarm, state.IsSilenced, state.IsAcknowledged));
    }

    [Fact]
    public async Task AcknowledgementLastsThroughTheRestoreCountdownOnly()
    {
        var (db, station) = Setup();
        using var _ = db;
        await LightAsync(db, station, 0, light: true);
        await LightAsync(db, station, 20, light: true);
        State(db, StationAlarmType.StationCondition).IsAcknowledged = true;
        db.SaveChanges();

        await LightAsync(db, station, 30, light: false);
        Assert.True(State(db, StationAlarmType.StationCondition).IsAcknowledged);
        // 30 + 120 = 150, and the restore clears the acknowledgement.
        await LightAsync(db, station, 150, light: false);
        Assert.False(State(db, StationAlarmType.StationCondition).IsAcknowledged);

        // The new alarm comes at 160 + 20 = 180 and starts unacknowledged.
        await LightAsync(db, station, 160, light: true);
        await LightAsync(db, station, 180, light: true);
        Assert.Equal((true, false), (State(db, StationAlarmType.StationCondition).IsInAlarm, State(db, StationAlarmType.StationCondition).IsAcknowledged));
    }
}
