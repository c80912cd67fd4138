using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Tests;

/// <summary>
/// Hosts the server as Program.cs joins it, on a SQLite file of the test's own, with optional
/// settings (for example the stand-ins' addresses).
/// </summary>
public sealed class StationManagerFactory(Dictionary<string, string?>? settings = null) : WebApplicationFactory<Program>
{
    private readonly string databasePath = Path.Combine(Path.GetTempPath(), $"station-manager-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(
            new Dictionary<string, string?>(settings ?? [])
            {
                ["ConnectionStrings:StationManager"] = $"Data Source={databasePath}"
            }));
    }

    /// <summary>
    /// Runs an action in a fresh DI scope, as a request would.
    /// </summary>
    public T InScope<T>(Func<IServiceProvider, T> action)
    {
        using var scope = Services.CreateScope();
        return action(scope.ServiceProvider);
    }

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public void InScope(Action<IServiceProvider> action)
    {
        using var scope = Services.CreateScope();
        action(scope.ServiceProvider);
    }

    /// <summary>
    /// Stores a customer and, when an address is given, a station of that customer, straight into
    /// the database as the store would behind the licence check.
    /// </summary>
    public (Customer Customer, LiftStation? Station) Seed(string customerName, string? stationAddress = null, Action<Customer>? configure = null)
    {
        return InScope(services =>
        {
            var store = services.GetRequiredService<IStationManagerStore>();
            var customer = new Customer { Name = customerName };
            configure?.Invoke(customer);
            customer = store.SaveCustomer(customer);
            LiftStation? station = stationAddress is null
                ? null
                : store.SaveLiftStation(new LiftStation
                {
                    CustomerId = customer.Id,
                    Name = customerName + " station",
                    IpAddress = stationAddress,
                    IsEnabled = true
                });
            return (customer, station);
        });
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        File.Delete(databasePath);
    }
}
