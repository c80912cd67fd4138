/*
 * Serves customers, lift stations, alarm states and notification attempts from an Entity Framework
 * Core context, and shapes them into summary, status and dashboard views. The view-building reads
 * load whole tables untracked into dictionaries keyed by id and join them in memory. The license
 * service, given the full station list, decides which stations are licensed. Only licensed
 * stations get alarm details and live tag values, which come from the latest-value store. Saves
 * insert or update by Id, assigning a new Guid when the Id is empty, and then re-read the stored
 * row.
 */
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaRel.StationManager.Server.Services;

public class SqliteStationManagerStore : IStationManagerStore
{
    /// <summary>
    /// Shared by all operations; SaveCustomer clears its change tracker, so entities tracked by
    /// earlier calls on this instance are dropped there.
    /// </summary>
    private readonly StationManagerDbContext _db;
    /// <summary>
    /// Consulted only in GetStationStatuses, and only for licensed stations, to fill the Tags list.
    /// </summary>
    private readonly LatestStationValueStore _latestValues;
    private readonly StationManagerLicenseService _licenseService;

    public SqliteStationManagerStore(StationManagerDbContext db, LatestStationValueStore latestValues, StationManagerLicenseService licenseService)
    {
        _db = db;
        _latestValues = latestValues;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Loads every lift station untracked and asks the license service which ids are licensed; each
    /// view builder calls this once, so one licensed set applies to the whole result.
    /// </summary>
    private HashSet<Guid> GetLicensedStationIds()
    {
        return _licenseService.GetLicensedStationIds(_db.LiftStations.AsNoTracking().ToArray());
    }

    /// <summary>
    /// Customers are ordered by name in the database query, but contacts are sorted in memory after
    /// materialization by SortContacts.
    /// </summary>
    public IReadOnlyList<Customer> GetCustomers()
    {
        return _db.Customers
            .Include(customer => customer.Contacts)
            .AsNoTracking()
            .OrderBy(customer => customer.Name)
            .ToArray()
            .Select(SortContacts)
            .ToArray();
    }

    /// <summary>
    /// Materializes every customer with contacts, sorts each one's contacts, then picks the
    /// matching id in memory; returns null when none match.
    /// </summary>
    public Customer? GetCustomer(Guid id)
    {
        return _db.Customers
            .Include(customer => customer.Contacts)
            .AsNoTracking()
            .ToArray()
            .Select(SortContacts)
            .FirstOrDefault(customer => customer.Id == id);
    }

    public Customer SaveCustomer(Customer customer)
    {
        // An empty Id marks a new customer; assigning it first makes the lookup below miss, so the
        // insert path runs and the final re-read finds the row under this id.
        if (customer.Id == Guid.Empty)
        {
            customer.Id = Guid.NewGuid();
        }

        // Negative values are clamped, so -30 becomes 0 and 45 stays 45; the other delay fields
        // are copied as given, and contact delays are clamped in PrepareContacts.
        customer.CommunicationAlarmDelaySeconds = Math.Max(0, customer.CommunicationAlarmDelaySeconds);

        // Drops everything tracked so far, so that adding the incoming graph cannot collide with
        // an already tracked entity of the same key (EF Core throws in that case) and existing is
        // loaded fresh.
        _db.ChangeTracker.Clear();

        // Loaded tracked, so the property assignments below are written by SaveChanges.
        var existing = _db.Customers.FirstOrDefault(item => item.Id == customer.Id);
        if (existing is null)
        {
            // New customer: contacts get ids, normalized phones, the customer id and
            // position-based sort order, then are inserted with the customer graph.
            PrepareContacts(customer);
            _db.Customers.Add(customer);
        }
        else
        {
            existing.Name = customer.Name;
            existing.Notes = customer.Notes;
            existing.AlarmNotificationsEnabled = customer.AlarmNotificationsEnabled;
            existing.RepeatNotificationDelaySeconds = customer.RepeatNotificationDelaySeconds;
            existing.CommunicationAlarmDelaySeconds = customer.CommunicationAlarmDelaySeconds;
            existing.RestoreDelaySeconds = customer.RestoreDelaySeconds;
            // The incoming contacts are replaced by clones with fresh ids, so caller-supplied
            // contact ids are not kept and the caller's contact objects are never tracked.
            existing.Contacts = customer.Contacts
                .Select(contact => CloneContactForCustomer(contact, existing.Id))
                .ToList();

            // Overwrites the copied SortOrder with each contact's list position and normalizes
            // phones before the rows are added.
            PrepareContacts(existing);
            // ExecuteDelete runs against the database at once rather than in the later
            // SaveChanges, so the old contact rows are gone before the new ones are inserted; the
            // fresh clone ids cannot clash with them.
            _db.AlarmContacts.Where(contact => contact.CustomerId == existing.Id).ExecuteDelete();
            _db.AlarmContacts.AddRange(existing.Contacts);
        }

        _db.SaveChanges();
        // Returns the stored form with sorted contacts, falling back to the input object if the
        // re-read finds nothing.
        return GetCustomer(customer.Id) ?? customer;
    }

    public bool DeleteCustomer(Guid id)
    {
        // A customer still referenced by any station cannot be deleted; this and an unknown id
        // both return false, so callers cannot tell the two apart.
        if (_db.LiftStations.Any(station => station.CustomerId == id))
        {
            return false;
        }

        var customer = _db.Customers.FirstOrDefault(customer => customer.Id == id);
        if (customer is null)
        {
            return false;
        }

        _db.Customers.Remove(customer);
        _db.SaveChanges();
        return true;
    }

    /// <summary>
    /// Snapshots are keyed by station, so ToDictionary needs at most one snapshot per station and
    /// throws ArgumentException on a duplicate.
    /// </summary>
    public IReadOnlyList<LiftStationSummary> GetLiftStations()
    {
        var licensedIds = GetLicensedStationIds();
        var customers = _db.Customers
            .AsNoTracking()
            .ToDictionary(customer => customer.Id);
        var snapshots = _db.StationPollSnapshots
            .AsNoTracking()
            .ToDictionary(snapshot => snapshot.LiftStationId);

        // Ordering by name runs in the database; AsEnumerable moves the projection to memory,
        // where the dictionary lookups can run.
        return _db.LiftStations
            .AsNoTracking()
            .OrderBy(station => station.Name)
            .AsEnumerable()
            .Select(station =>
            {
                // A missing customer yields "Unassigned"; a missing snapshot yields no poll time,
                // no error and LastPollSucceeded false.
                customers.TryGetValue(station.CustomerId, out var customer);
                snapshots.TryGetValue(station.Id, out var snapshot);

                return new LiftStationSummary
                {
                    IsLicensed = licensedIds.Contains(station.Id),
                    Id = station.Id,
                    CustomerId = station.CustomerId,
                    CustomerName = customer?.Name ?? "Unassigned",
                    Name = station.Name,
                    IpAddress = station.IpAddress,
                    Location = station.Location,
                    IsEnabled = station.IsEnabled,
                    IsInMaintenanceMode = station.IsInMaintenanceMode,
                    PollingIntervalSeconds = station.PollingIntervalSeconds,
                    AutoAcknowledgeAlarmOnHornSilence = station.AutoAcknowledgeAlarmOnHornSilence,
                    LastPollUtc = snapshot?.LastPollUtc,
                    LastPollSucceeded = snapshot?.LastPollSucceeded ?? false,
                    LastPollError = snapshot?.LastPollError
                };
            })
            .ToArray();
    }

    public LiftStation? GetLiftStation(Guid id)
    {
        return _db.LiftStations
            .AsNoTracking()
            .FirstOrDefault(station => station.Id == id);
    }

    /// <summary>
    /// Unlike SaveCustomer, no tracker clearing or clamping happens here; values, including the
    /// polling interval, are stored as given.
    /// </summary>
    public LiftStation SaveLiftStation(LiftStation station)
    {
        if (station.Id == Guid.Empty)
        {
            station.Id = Guid.NewGuid();
        }

        // Tracked lookup: when it is absent the station is inserted, otherwise its editable fields
        // are copied onto the tracked row.
        var existing = _db.LiftStations.FirstOrDefault(item => item.Id == station.Id);
        if (existing is null)
        {
            _db.LiftStations.Add(station);
        }
        else
        {
            existing.CustomerId = station.CustomerId;
            existing.Name = station.Name;
            existing.IpAddress = station.IpAddress;
            existing.Location = station.Location;
            existing.PollingIntervalSeconds = station.PollingIntervalSeconds;
            existing.IsEnabled = station.IsEnabled;
            existing.IsInMaintenanceMode = station.IsInMaintenanceMode;
            existing.AutoAcknowledgeAlarmOnHornSilence = station.AutoAcknowledgeAlarmOnHornSilence;
        }

        _db.SaveChanges();
        // Re-reads untracked so the caller gets the stored row, or the input when the read misses.
        return GetLiftStation(station.Id) ?? station;
    }

    public bool DeleteLiftStation(Guid id)
    {
        var station = _db.LiftStations.FirstOrDefault(station => station.Id == id);
        if (station is null)
        {
            return false;
        }

        // Dependent rows are removed with immediate ExecuteDelete calls before the station itself
        // goes through SaveChanges. Attempts go first, since they point at alarm states by
        // StationAlarmStateId.
        _db.AlarmNotificationAttempts.Where(attempt => attempt.LiftStationId == id).ExecuteDelete();
        _db.StationAlarmStates.Where(alarm => alarm.LiftStationId == id).ExecuteDelete();
        _db.StationPollSnapshots.Where(snapshot => snapshot.LiftStationId == id).ExecuteDelete();
        _db.LiftStations.Remove(station);
        _db.SaveChanges();
        return true;
    }

    public IReadOnlyList<PlcTagDefinition> GetPlcTagDefinitions()
    {
        // Tag definitions come from the fixed standard map, not from the database.
        return StandardClickPlcTagMap.Tags;
    }

    public IReadOnlyList<StationStatus> GetStationStatuses()
    {
        var licensedIds = GetLicensedStationIds();
        var customers = _db.Customers
            .AsNoTracking()
            .ToDictionary(customer => customer.Id);
        var snapshots = _db.StationPollSnapshots
            .AsNoTracking()
            .ToDictionary(snapshot => snapshot.LiftStationId);
        // Groups every alarm state by station so each station's states can be searched by type
        // below.
        var alarmStates = _db.StationAlarmStates
            .AsNoTracking()
            .ToArray()
            .GroupBy(alarm => alarm.LiftStationId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Keeps only each station's newest attempt; with attempts at 10:00 and 10:05, the 10:05
        // one is used.
        var notificationAttempts = _db.AlarmNotificationAttempts
            .AsNoTracking()
            .ToArray()
            .GroupBy(attempt => attempt.LiftStationId)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(attempt => attempt.AttemptedUtc).First());

        return _db.LiftStations
            .AsNoTracking()
            .OrderBy(station => station.Name)
            .AsEnumerable()
            .Select(station =>
            {
                customers.TryGetValue(station.CustomerId, out var customer);
                snapshots.TryGetValue(station.Id, out var snapshot);
                alarmStates.TryGetValue(station.Id, out var alarms);
                notificationAttempts.TryGetValue(station.Id, out var notificationAttempt);
                // Only the first state of each alarm type per station is read.
                var stationAlarm = alarms?.FirstOrDefault(alarm => alarm.AlarmType == StationAlarmType.StationCondition);
                var communicationAlarm = alarms?.FirstOrDefault(alarm => alarm.AlarmType == StationAlarmType.Communication);
                var licensed = licensedIds.Contains(station.Id);
                // For unlicensed stations both alarms are cleared, so their ids come out null, all
                // alarm flags false, and Tags empty below.
                if (!licensed)
                {
                    stationAlarm = null;
                    communicationAlarm = null;
                }

                // Without a customer, notifications count as enabled and the name is "Unassigned";
                // without a snapshot, poll duration is 0.
                return new StationStatus
                {
                    IsLicensed = licensed,
                    StationAlarmStateId = stationAlarm?.Id,
                    CommunicationAlarmStateId = communicationAlarm?.Id,
                    IsCommunicationAlarmAcknowledged = communicationAlarm?.IsAcknowledged ?? false,
                    LiftStationId = station.Id,
                    StationName = station.Name,
                    CustomerName = customer?.Name ?? "Unassigned",
                    CustomerAlarmNotificationsEnabled = customer?.AlarmNotificationsEnabled ?? true,
                    IpAddress = station.IpAddress,
                    IsEnabled = station.IsEnabled,
                    LastPollUtc = snapshot?.LastPollUtc,
                    LastPollSucceeded = snapshot?.LastPollSucceeded ?? false,
                    LastPollError = snapshot?.LastPollError,
                    PollDurationMilliseconds = snapshot?.PollDurationMilliseconds ?? 0,
                    IsInMaintenanceMode = station.IsInMaintenanceMode,
                    IsStationAlarmActive = stationAlarm?.IsInAlarm ?? false,
                    IsStationAlarmSilenced = stationAlarm?.IsSilenced ?? false,
                    IsStationAlarmAcknowledged = stationAlarm?.IsAcknowledged ?? false,
                    IsCommunicationDown = communicationAlarm?.IsConditionActive ?? false,
                    IsCommunicationAlarmActive = communicationAlarm?.IsInAlarm ?? false,
                    LastNotificationAttemptUtc = notificationAttempt?.AttemptedUtc,
                    LastNotificationSucceeded = notificationAttempt?.Succeeded,
                    LastNotificationError = notificationAttempt?.Error,
                    Tags = !licensed
                        ? Array.Empty<StationTagValue>()
                        : _latestValues.GetValues(station.Id)
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Builds the full status list and then picks one, so it costs as much as GetStationStatuses.
    /// </summary>
    public StationStatus? GetStationStatus(Guid id)
    {
        return GetStationStatuses().FirstOrDefault(status => status.LiftStationId == id);
    }

    public AlarmDashboard GetAlarmDashboard()
    {
        var licensedIds = GetLicensedStationIds();
        var stations = _db.LiftStations
            .AsNoTracking()
            .ToDictionary(station => station.Id);
        var customers = _db.Customers
            .AsNoTracking()
            .ToDictionary(customer => customer.Id);
        // Only the 100 newest attempts are loaded. Per-alarm counts and latest attempts reflect
        // that window, so an alarm whose attempts are all older shows a count of 0.
        var recentAttempts = _db.AlarmNotificationAttempts
            .AsNoTracking()
            .OrderByDescending(attempt => attempt.AttemptedUtc)
            .Take(100)
            .ToArray();
        var attemptsByAlarm = recentAttempts
            .GroupBy(attempt => attempt.StationAlarmStateId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Alarms in alarm come first, then newest by alarm time, else condition change, else last
        // evaluation.
        var alarmStates = _db.StationAlarmStates
            .AsNoTracking()
            .OrderByDescending(alarm => alarm.IsInAlarm)
            .ThenByDescending(alarm => alarm.AlarmedUtc ?? alarm.ConditionChangedUtc ?? alarm.LastEvaluatedUtc)
            .ToArray()
            .Select(alarm => CreateAlarmStatusView(alarm, stations, customers, attemptsByAlarm))
            .ToArray();

        return new AlarmDashboard
        {
            ActiveAlarms = alarmStates
                .Where(alarm => licensedIds.Contains(alarm.LiftStationId))
                .Where(alarm => alarm.IsInAlarm || alarm.IsConditionActive)
                .OrderByDescending(alarm => alarm.AlarmedUtc ?? alarm.ConditionChangedUtc)
                .ToArray(),
            AlarmHistory = alarmStates
                .Where(alarm => !alarm.IsInAlarm && !alarm.IsConditionActive)
                .Where(alarm => alarm.RestoredUtc is not null || alarm.AlarmedUtc is not null || alarm.NotificationCount > 0)
                .OrderByDescending(alarm => alarm.RestoredUtc ?? alarm.LastEvaluatedUtc)
                .Take(100)
                .ToArray(),
            NotificationAttempts = recentAttempts
                .Select(attempt => CreateNotificationAttemptView(attempt, stations, customers))
                .ToArray()
        };
    }

    /// <summary>
    /// Gives id-less contacts a new Guid and replaces the phone only when the formatter accepts it;
    /// otherwise the phone is kept as entered.
    /// </summary>
    private static void PrepareContacts(Customer customer)
    {
        foreach (var contact in customer.Contacts)
        {
            if (contact.Id == Guid.Empty)
            {
                contact.Id = Guid.NewGuid();
            }

            if (PhoneNumberFormatter.TryNormalizeUsPhone(contact.Phone, out var normalizedPhone))
            {
                contact.Phone = normalizedPhone;
            }

            contact.CustomerId = customer.Id;
            contact.DelaySeconds = Math.Max(0, contact.DelaySeconds);
        }

        // SortOrder becomes the list position, so the third contact gets 2.
        customer.Contacts = customer.Contacts
            .Select((contact, index) =>
            {
                contact.SortOrder = index;
                return contact;
            })
            .ToList();
    }

    /// <summary>
    /// Mutates and returns the same customer; contacts with equal SortOrder are ordered by name.
    /// </summary>
    private static Customer SortContacts(Customer customer)
    {
        customer.Contacts = customer.Contacts
            .OrderBy(contact => contact.SortOrder)
            .ThenBy(contact => contact.Name)
            .ToList();
        return customer;
    }

    /// <summary>
    /// The clone always gets a new Id and copies the phone unchanged; normalization happens
    /// afterwards in PrepareContacts.
    /// </summary>
    private static AlarmContact CloneContactForCustomer(AlarmContact contact, Guid customerId)
    {
        return new AlarmContact
        {
            Id = Guid.NewGuid(),
            CustomerId = customerId,
            Name = contact.Name,
            Email = contact.Email,
            Phone = contact.Phone,
            NotificationMethod = contact.NotificationMethod,
            DelaySeconds = contact.DelaySeconds,
            SortOrder = contact.SortOrder,
            ReceivesAlarmNotifications = contact.ReceivesAlarmNotifications
        };
    }

    /// <summary>
    /// The customer is found through the alarm's station, so an unknown station also yields
    /// "Unknown customer". NotificationCount counts only attempts inside the 100-row window.
    /// </summary>
    private static AlarmStatusView CreateAlarmStatusView(
        StationAlarmState alarm,
        IReadOnlyDictionary<Guid, LiftStation> stations,
        IReadOnlyDictionary<Guid, Customer> customers,
        IReadOnlyDictionary<Guid, AlarmNotificationAttempt[]> attemptsByAlarm)
    {
        stations.TryGetValue(alarm.LiftStationId, out var station);
        Customer? customer = null;
        if (station is not null)
        {
            customers.TryGetValue(station.CustomerId, out customer);
        }

        attemptsByAlarm.TryGetValue(alarm.Id, out var attempts);
        var latestAttempt = attempts?.OrderByDescending(attempt => attempt.AttemptedUtc).FirstOrDefault();

        return new AlarmStatusView
        {
            AlarmStateId = alarm.Id,
            LiftStationId = alarm.LiftStationId,
            StationName = station?.Name ?? "Unknown station",
            CustomerName = customer?.Name ?? "Unknown customer",
            CustomerAlarmNotificationsEnabled = customer?.AlarmNotificationsEnabled ?? true,
            AlarmType = alarm.AlarmType,
            IsConditionActive = alarm.IsConditionActive,
            IsInAlarm = alarm.IsInAlarm,
            IsSilenced = alarm.IsSilenced,
            IsAcknowledged = alarm.IsAcknowledged,
            ConditionChangedUtc = alarm.ConditionChangedUtc,
            AlarmedUtc = alarm.AlarmedUtc,
            RestoredUtc = alarm.RestoredUtc,
            LastEvaluatedUtc = alarm.LastEvaluatedUtc,
            NotificationCount = attempts?.Length ?? 0,
            LastNotificationAttemptUtc = latestAttempt?.AttemptedUtc,
            LastNotificationSucceeded = latestAttempt?.Succeeded,
            LastNotificationError = latestAttempt?.Error
        };
    }

    /// <summary>
    /// The customer is looked up by the attempt's own CustomerId rather than through the station,
    /// so it can differ from the station's current customer.
    /// </summary>
    private static AlarmNotificationAttemptView CreateNotificationAttemptView(
        AlarmNotificationAttempt attempt,
        IReadOnlyDictionary<Guid, LiftStation> stations,
        IReadOnlyDictionary<Guid, Customer> customers)
    {
        stations.TryGetValue(attempt.LiftStationId, out var station);
        customers.TryGetValue(attempt.CustomerId, out var customer);

        return new AlarmNotificationAttemptView
        {
            Id = attempt.Id,
            AlarmStateId = attempt.StationAlarmStateId,
            CustomerName = customer?.Name ?? "Unknown customer",
            StationName = station?.Name ?? "Unknown station",
            AlarmType = attempt.AlarmType,
            ContactName = attempt.ContactName,
            Phone = attempt.Phone,
            NotificationMethod = attempt.NotificationMethod,
            Message = attempt.Message,
            AttemptedUtc = attempt.AttemptedUtc,
            Succeeded = attempt.Succeeded,
            Error = attempt.Error
        };
    }
}
