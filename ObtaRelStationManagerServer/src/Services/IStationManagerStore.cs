/*
 * Storage contract for customers, lift stations, PLC tag definitions, station statuses and the
 * alarm dashboard. Stations are listed as summaries but fetched in full by id. Single lookups are
 * nullable and deletes return a bool.
 */
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

public interface IStationManagerStore
{
    IReadOnlyList<Customer> GetCustomers();

    Customer? GetCustomer(Guid id);

    Customer SaveCustomer(Customer customer);

    bool DeleteCustomer(Guid id);

    IReadOnlyList<LiftStationSummary> GetLiftStations();

    LiftStation? GetLiftStation(Guid id);

    LiftStation SaveLiftStation(LiftStation station);

    bool DeleteLiftStation(Guid id);

    IReadOnlyList<PlcTagDefinition> GetPlcTagDefinitions();

    IReadOnlyList<StationStatus> GetStationStatuses();

    StationStatus? GetStationStatus(Guid id);

    AlarmDashboard GetAlarmDashboard();
}
