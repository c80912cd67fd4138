/*
 * Defines the Entity Framework Core model for the station manager: one set per stored entity, plus
 * the relationship, index and key rules in OnModelCreating.
 */
using ObtaRel.StationManager.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaRel.StationManager.Server.Data;

public class StationManagerDbContext(DbContextOptions<StationManagerDbContext> options) : DbContext(options)
{
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<AlarmContact> AlarmContacts => Set<AlarmContact>();
    public DbSet<LiftStation> LiftStations => Set<LiftStation>();
    public DbSet<StationPollSnapshot> StationPollSnapshots => Set<StationPollSnapshot>();
    public DbSet<StationAlarmState> StationAlarmStates => Set<StationAlarmState>();
    public DbSet<AlarmNotificationAttempt> AlarmNotificationAttempts => Set<AlarmNotificationAttempt>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Contacts hang off a customer through CustomerId with no back-navigation, and deleting a
        // customer cascades to its contacts in the database.
        modelBuilder.Entity<Customer>()
            .HasMany(customer => customer.Contacts)
            .WithOne()
            .HasForeignKey(contact => contact.CustomerId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<LiftStation>()
            .HasIndex(station => station.IpAddress);

        // The index is unique, so each station can have at most one poll snapshot row.
        modelBuilder.Entity<StationPollSnapshot>()
            .HasIndex(snapshot => snapshot.LiftStationId)
            .IsUnique();

        // Allows at most one alarm-state row for each pair of station and alarm type.
        modelBuilder.Entity<StationAlarmState>()
            .HasIndex(alarm => new { alarm.LiftStationId, alarm.AlarmType })
            .IsUnique();

        modelBuilder.Entity<AlarmNotificationAttempt>()
            .HasIndex(attempt => new { attempt.StationAlarmStateId, attempt.AttemptedUtc });

        // Settings are keyed by their Key string rather than by a conventional Id.
        modelBuilder.Entity<AppSetting>()
            .HasKey(setting => setting.Key);
    }
}
