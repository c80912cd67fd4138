using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Tests;

/// <summary>
/// Polling and escalation start behind the licence check: the tests call the running program's
/// poller and the notifier for one station, as the polling loop does for a licensed one.
/// </summary>
public class PollingAndEscalationTests
{
    private static readonly DateTime Start = new(2026, 12, 13, 8, 0, 0);

    private static Task PollAsync(StationManagerFactory factory, LiftStation station, DateTime now)
    {
        // The poller is the one registered as a hosted service, so these tests drive the same
        // instance as the running program.
        var poller = factory.Services.GetServices<IHostedService>().OfType<StationPollingService>().Single();
        // Each poll runs in a new scope, so it gets its own DbContext.
        return factory.InScopeAsync(async services =>
        {
            await poller.PollStationAsync(services.GetRequiredService<StationManagerDbContext>(), station, now, CancellationToken.None);
            return true;
        });
    }

    private static StationAlarmState AlarmState(StationManagerFactory factory, StationAlarmType type)
    {
        return factory.InScope(services => services.GetRequiredService<StationManagerDbContext>().StationAlarmStates.Single(state => state.AlarmType == type));
    }

    [Fact]
    public async Task PollKeepsTheRegistersAsSnapshotAndLatestValues()
    {
        // Heartbeat 41, Tank Level 52 as 5.2, Pump 2 HOA 2 as Off, and Operational Control 1 as
        // Float. The alarm light is left at 0 (Off).
        await using var plc = StandIns.StartPlc((0, 41), (1, 52), (6, 2), (9, 1), (25, 1));
        using var factory = new StationManagerFactory();
        var (_, station) = factory.Seed("Riverside Utilities", plc.LocalEndpoint.Address.ToString());

        await PollAsync(factory, station!, Start);

        var values = factory.Services.GetRequiredService<LatestStationValueStore>().GetValues(station!.Id)
            .ToDictionary(value => value.TagName, value => value.Value);
        // Every tag in the map gets a latest value.
        Assert.Equal(StandardClickPlcTagMap.Tags.Count, values.Count);
        Assert.Equal(("41", "5.2", "Off", "Tipped", "Float", "Off"),
            (values["PLC Heartbeat"], values["Tank Level"], values["Pump 2 HOA"], values["Float 3"], values["Operational Control"], values["Alarm Light"]));
        factory.InScope(services =>
        {
            var snapshot = services.GetRequiredService<StationManagerDbContext>().StationPollSnapshots.Single();
            Assert.Equal((station.Id, Start, true, null), (snapshot.LiftStationId, snapshot.LastPollUtc, snapshot.LastPollSucceeded, snapshot.LastPollError));
            var status = services.GetRequiredService<IStationManagerStore>().GetStationStatuses().Single();
            Assert.Equal((Start, true), (status.LastPollUtc, status.LastPollSucceeded));
        });
        Assert.False(AlarmState(factory, StationAlarmType.StationCondition).IsConditionActive);
    }

    [Fact]
    public async Task AlarmLightRaisesTheStationAlarmAndEscalatesThroughTheContactsInOrder()
    {
        await using var plc = StandIns.StartPlc((12, 1), (13, 1));
        using var factory = new StationManagerFactory();
        var (customer, station) = factory.Seed("Riverside Utilities", plc.LocalEndpoint.Address.ToString(), customer =>
        {
            // A repeat delay of 0 means no repeats. "No phone" is never sent to, and its 5-second
            // delay does not change when the alarm is raised.
            customer.RepeatNotificationDelaySeconds = 0;
            customer.Contacts.Add(new AlarmContact { Name = "Dana", Phone = "555-555-0101", DelaySeconds = 30 });
            customer.Contacts.Add(new AlarmContact { Name = "No phone", DelaySeconds = 5 });
            customer.Contacts.Add(new AlarmContact { Name = "Lee", Phone = "555-555-0102", DelaySeconds = 60, NotificationMethod = AlarmNotificationMethod.Call });
        });
        var sender = new RecordingSender();

        Task NotifyAsync(DateTime now) => factory.InScopeAsync(async services =>
        {
            await new AlarmEscalationNotifier(sender).NotifyAsync(services.GetRequiredService<StationManagerDbContext>(), station!, now, CancellationToken.None);
            return true;
        });

        await PollAsync(factory, station!, Start);
        await NotifyAsync(Start);
        Assert.False(AlarmState(factory, StationAlarmType.StationCondition).IsInAlarm);

        // The light has been on since Start, and the alarm is raised at 30 seconds, Dana's delay.
        var raised = Start.AddSeconds(30);
        await PollAsync(factory, station!, raised);
        var alarm = AlarmState(factory, StationAlarmType.StationCondition);
        Assert.Equal((true, raised), (alarm.IsInAlarm, alarm.AlarmedUtc));

        await NotifyAsync(raised);
        // Lee's 60 seconds are counted from the alarm, so at 59 only Dana has been told.
        await NotifyAsync(raised.AddSeconds(59));
        Assert.Equal(["Dana"], sender.Requests.Select(request => request.ContactName));
        await NotifyAsync(raised.AddSeconds(60));
        // An hour later nothing more goes out, since repeats are off.
        await NotifyAsync(raised.AddSeconds(3600));
        // Phones go out in E.164 form, and each contact gets the method set on them.
        Assert.Equal([("Dana", "+15555550101", AlarmNotificationMethod.Text), ("Lee", "+15555550102", AlarmNotificationMethod.Call)],
            sender.Requests.Select(request => (request.ContactName, request.Phone, request.Method)));

        factory.InScope(services =>
        {
            var dashboard = services.GetRequiredService<IStationManagerStore>().GetAlarmDashboard();
            // The dashboard lists the newest attempt first, so Dana's is at index 1.
            Assert.Equal(["Lee", "Dana"], dashboard.NotificationAttempts.Select(attempt => attempt.ContactName));
            Assert.All(dashboard.NotificationAttempts, attempt => Assert.Equal((customer.Name, station!.Name, StationAlarmType.StationCondition), (attempt.CustomerName, attempt.StationName, attempt.AlarmType)));
            Assert.Equal(TwilioAlarmNotificationSender.BuildMessage(sender.Requests[0]), dashboard.NotificationAttempts[1].Message);
            var status = services.GetRequiredService<IStationManagerStore>().GetStationStatuses().Single();
            // The last attempt is Lee's, at 60 seconds.
            Assert.Equal((raised.AddSeconds(60), true), (status.LastNotificationAttemptUtc, status.LastNotificationSucceeded));
        });
    }

    [Fact]
    public async Task SilentStationGetsAFailedPollAndACommunicationAlarmAfterTheCustomersDelay()
    {
        using var factory = new StationManagerFactory();
        // Nothing listens at this address, so every poll fails.
        var (_, station) = factory.Seed("Riverside Utilities", StandIns.NextLoopbackAddress().ToString(),
            customer => customer.CommunicationAlarmDelaySeconds = 90);

        await PollAsync(factory, station!, Start);
        var snapshot = factory.InScope(services => services.GetRequiredService<StationManagerDbContext>().StationPollSnapshots.Single());
        Assert.False(snapshot.LastPollSucceeded);
        Assert.Contains($"{station!.IpAddress}:502", snapshot.LastPollError);
        Assert.Empty(factory.Services.GetRequiredService<LatestStationValueStore>().GetValues(station.Id));
        // The first failure starts the 90-second communication delay.
        Assert.False(AlarmState(factory, StationAlarmType.Communication).IsInAlarm);

        await PollAsync(factory, station, Start.AddSeconds(90));
        Assert.True(AlarmState(factory, StationAlarmType.Communication).IsInAlarm);
        // Only the communication state exists, because failed polls make no station-condition
        // state.
        Assert.Equal(1, factory.InScope(services => services.GetRequiredService<StationManagerDbContext>().StationAlarmStates.Count()));
    }

    [Fact]
    public async Task EscalationStopsWhenAcknowledgedAndRepeatsOnlyWithARepeatDelay()
    {
        using var db = TestDatabase.Create();
        var customer = new Customer
        {
            Id = Guid.NewGuid(),
            Name = "Riverside Utilities",
            RepeatNotificationDelaySeconds = 600,
            Contacts = [new AlarmContact { Name = "Dana", Phone = "+15555550101", DelaySeconds = 30 }]
        };
        var station = new LiftStation { Id = Guid.NewGuid(), CustomerId = customer.Id, Name = "North", IpAddress = "unused" };
        // The communication alarm was raised at Start, before the first call.
        var alarm = new StationAlarmState { LiftStationId = station.Id, AlarmType = StationAlarmType.Communication, IsInAlarm = true, AlarmedUtc = Start };
        db.AddRange(customer, station, alarm);
        db.SaveChanges();
        var sender = new RecordingSender();
        var notifier = new AlarmEscalationNotifier(sender);

        await notifier.NotifyAsync(db, station, Start, CancellationToken.None);
        await notifier.NotifyAsync(db, station, Start.AddSeconds(599), CancellationToken.None);
        // By 599 seconds one message has gone out, and the repeat comes at 600.
        Assert.Single(sender.Requests);
        await notifier.NotifyAsync(db, station, Start.AddSeconds(600), CancellationToken.None);
        Assert.Equal(2, sender.Requests.Count);

        // Setting the repeat delay to 0 stops repeats, even a day later.
        customer.RepeatNotificationDelaySeconds = 0;
        db.SaveChanges();
        await notifier.NotifyAsync(db, station, Start.AddDays(1), CancellationToken.None);
        Assert.Equal(2, sender.Requests.Count);

        customer.RepeatNotificationDelaySeconds = 600;
        // An acknowledged alarm gets no more messages, even with repeats on.
        alarm.IsAcknowledged = true;
        db.SaveChanges();
        await notifier.NotifyAsync(db, station, Start.AddDays(1), CancellationToken.None);
        Assert.Equal(2, sender.Requests.Count);
        // Both sends were recorded as successful attempts, and nothing else was.
        Assert.Equal(2, db.AlarmNotificationAttempts.Count(attempt => attempt.Succeeded));
    }

    [Fact]
    public async Task NoEscalationWithCustomerNotificationsOffOrInMaintenance()
    {
        using var db = TestDatabase.Create();
        var customer = new Customer
        {
            Id = Guid.NewGuid(),
            Name = "Riverside Utilities",
            AlarmNotificationsEnabled = false,
            Contacts = [new AlarmContact { Name = "Dana", Phone = "+15555550101" }]
        };
        var station = new LiftStation { Id = Guid.NewGuid(), CustomerId = customer.Id, Name = "North", IpAddress = "unused" };
        db.AddRange(customer, station, new StationAlarmState { LiftStationId = station.Id, IsInAlarm = true, AlarmedUtc = Start });
        db.SaveChanges();
        var sender = new RecordingSender();

        // Notifications are turned off for the customer, so nothing goes out.
        await new AlarmEscalationNotifier(sender).NotifyAsync(db, station, Start, CancellationToken.None);
        customer.AlarmNotificationsEnabled = true;
        // Maintenance mode on the station holds escalation back in the same way.
        station.IsInMaintenanceMode = true;
        db.SaveChanges();
        await new AlarmEscalationNotifier(sender).NotifyAsync(db, station, Start, CancellationToken.None);

        Assert.Empty(sender.Requests);
        Assert.Empty(db.AlarmNotificationAttempts);
    }

    /// <summary>
    /// Every send succeeds and is kept in order, so the tests can check who was told, and when.
    /// </summary>
    private sealed class RecordingSender : IAlarmNotificationSender
    {
        public List<AlarmNotificationRequest> Requests { get; } = [];

        public Task<AlarmNotificationResult> SendAsync(AlarmNotificationRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new AlarmNotificationResult(true, null));
        }
    }
}
