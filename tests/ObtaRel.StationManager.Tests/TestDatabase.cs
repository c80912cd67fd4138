using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using ObtaRel.StationManager.Server.Data;

namespace ObtaRel.StationManager.Tests;

public static class TestDatabase
{
    /// <summary>
    /// A context on an in-memory SQLite database that lives as long as the context.
    /// </summary>
    public static StationManagerDbContext Create()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var db = new StationManagerDbContext(new DbContextOptionsBuilder<StationManagerDbContext>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        return db;
    }
}
