/*
 * Performs an on-demand diagnostic read of one lift station's holding registers and returns each
 * mapped PLC tag with its raw and decoded value. A missing station gives 404. A station whose ID
 * is not among those the license service accepts gives 400, and in both cases the Modbus client is
 * never called. The response repeats the client's connection constants alongside the timing and
 * the per-tag values.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Modbus;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/modbus-diagnostics")]
public class ModbusDiagnosticsController : ControllerBase
{
    private readonly StationManagerDbContext _db;
    private readonly ModbusTcpHoldingRegisterClient _holdingRegisterClient;
    private readonly StationManagerLicenseService _licenseService;

    public ModbusDiagnosticsController(
        StationManagerDbContext db,
        ModbusTcpHoldingRegisterClient holdingRegisterClient,
        StationManagerLicenseService licenseService)
    {
        _db = db;
        _holdingRegisterClient = holdingRegisterClient;
        _licenseService = licenseService;
    }

    [HttpPost("{stationId:guid}/read-live")]
    public async Task<ActionResult<ModbusDiagnosticResult>> ReadLive(Guid stationId, CancellationToken cancellationToken)
    {
        var station = await _db.LiftStations
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == stationId, cancellationToken);

        if (station is null)
        {
            return NotFound();
        }

        // The license service is handed the full station list and returns the licensed IDs; the
        // requested station passes only if its ID is among them.
        var licensedStations = await _db.LiftStations.AsNoTracking().ToArrayAsync(cancellationToken);

        if (!_licenseService.GetLicensedStationIds(licensedStations).Contains(stationId))
        {
            return BadRequest(new { message = "Station is unlicensed and cannot be polled." });
        }

        // readUtc is taken just before the read starts, and the stopwatch covers only the register
        // read, so DurationMilliseconds leaves out the database queries above.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var readUtc = DateTime.UtcNow;
        var read = await _holdingRegisterClient.ReadHoldingRegistersAsync(station, cancellationToken);
        timer.Stop();

        // Tags whose offset falls outside the returned register array are dropped rather than
        // indexed. For example, if 20 registers come back, a tag at offset 25 is omitted, so a
        // short read yields fewer tags instead of an exception. The decoder still receives the
        // whole array.
        return new ModbusDiagnosticResult
        {
            LiftStationId = station.Id,
            StationName = station.Name,
            IpAddress = station.IpAddress,
            ModbusPort = ModbusTcpHoldingRegisterClient.Port,
            ModbusUnitId = ModbusTcpHoldingRegisterClient.UnitId,
            HoldingRegisterStartAddress = 0,
            HoldingRegisterCount = ModbusTcpHoldingRegisterClient.RegisterCount,
            ReadUtc = readUtc,
            DurationMilliseconds = (int)timer.ElapsedMilliseconds,
            Tags = StandardClickPlcTagMap.Tags
                .Where(tag => tag.Offset >= 0 && tag.Offset < read.Registers.Length)
                .Select(tag => new ModbusDiagnosticTagValue
                {
                    DsNumber = tag.DsNumber,
                    Name = tag.Name,
                    Description = tag.Description,
                    Offset = tag.Offset,
                    Modbus984Address = tag.Modbus984Address,
                    RawValue = read.Registers[tag.Offset],
                    DecodedValue = PlcTagDecoder.Decode(tag, read.Registers),
                    Unit = tag.Unit
                })
                .ToArray()
        };
    }
}
