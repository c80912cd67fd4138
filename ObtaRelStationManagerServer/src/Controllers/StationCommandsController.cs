/*
 * Accepts operator commands for a lift station and turns each one into a single holding-register
 * write over Modbus. Every action runs the same gate in order: an interactive-access check based
 * on the count of enabled stations, then the station lookup (404), then CanAcceptCommand for
 * licensing, enabled state and maintenance mode. Only after these pass is the request's own input
 * validated and a register written. Acknowledge also updates and saves the tracked alarm-state
 * row, while the other actions change only the PLC.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Modbus;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/station-commands")]
public class StationCommandsController : ControllerBase
{
    private readonly StationManagerDbContext _db;
    private readonly IHoldingRegisterClient _holdingRegisterClient;
    private readonly StationManagerLicenseService _licenseService;
    private readonly ILogger<StationCommandsController> _logger;

    public StationCommandsController(
        StationManagerDbContext db,
        IHoldingRegisterClient holdingRegisterClient,
        StationManagerLicenseService licenseService,
        ILogger<StationCommandsController> logger)
    {
        _db = db;
        _holdingRegisterClient = holdingRegisterClient;
        _licenseService = licenseService;
        _logger = logger;
    }

    [HttpPost("{stationId:guid}/acknowledge/{alarmStateId:guid}")]
    public async Task<IActionResult> Acknowledge(Guid stationId, Guid alarmStateId, CancellationToken cancellationToken)
    {
        var interactiveAccessError = await ValidateInteractiveAccessAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(interactiveAccessError))
        {
            return BadRequest(new { message = interactiveAccessError });
        }

        var station = await _db.LiftStations
            .FirstOrDefaultAsync(item => item.Id == stationId, cancellationToken);

        if (station is null)
        {
            return NotFound();
        }

        if (!CanAcceptCommand(station, out var message))
        {
            return BadRequest(new { message });
        }

        // Filtering on both IDs means an alarm belonging to another station is reported as not
        // found. The entity is tracked, so the flag change below is persisted by SaveChanges.
        var alarm = await _db.StationAlarmStates
            .FirstOrDefaultAsync(item => item.Id == alarmStateId && item.LiftStationId == stationId, cancellationToken);

        if (alarm is null)
        {
            return NotFound();
        }

        if (!alarm.IsInAlarm)
        {
            return BadRequest(new { message = "The alarm is no longer active." });
        }

        // Acknowledging twice is harmless: an alarm that is already acknowledged skips both the
        // write and the save, but the request still logs and returns Ok.
        if (!alarm.IsAcknowledged)
        {
            if (alarm.AlarmType == StationAlarmType.PumpCharacterization)
            {
                // Pump characterization alarms also send 1 to register 11, the same write
                // RemoteSilence issues. This happens before saving, so if the write throws, the
                // alarm stays unacknowledged.
                await _holdingRegisterClient.WriteSingleHoldingRegisterAsync(station, 11, 1, cancellationToken);
            }

            alarm.IsAcknowledged = true;
            await _db.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation("Alarm {AlarmStateId} acknowledged for station {StationId}.", alarmStateId, stationId);

        return Ok(new { message = "Alarm acknowledged." });
    }

    [HttpPost("{stationId:guid}/remote-silence")]
    public async Task<IActionResult> RemoteSilence(Guid stationId, CancellationToken cancellationToken)
    {
        var interactiveAccessError = await ValidateInteractiveAccessAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(interactiveAccessError))
        {
            return BadRequest(new { message = interactiveAccessError });
        }

        var station = await _db.LiftStations
            .FirstOrDefaultAsync(station => station.Id == stationId, cancellationToken);

        if (station is null)
        {
            return NotFound();
        }

        if (!CanAcceptCommand(station, out var message))
        {
            return BadRequest(new { message });
        }

        // No alarm state is read or changed here; the register write is the whole effect, and
        // Accepted is returned once it completes.
        await _holdingRegisterClient.WriteSingleHoldingRegisterAsync(station, 11, 1, cancellationToken);
        _logger.LogInformation("Remote silence requested for station {StationId}.", stationId);

        return Accepted(new { message = "Remote silence command accepted." });
    }

    [HttpPost("{stationId:guid}/hoa/{pumpNumber:int}")]
    public async Task<IActionResult> SetHoa(Guid stationId, int pumpNumber, [FromBody] HoaCommand command, CancellationToken cancellationToken)
    {
        var interactiveAccessError = await ValidateInteractiveAccessAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(interactiveAccessError))
        {
            return BadRequest(new { message = interactiveAccessError });
        }

        var station = await _db.LiftStations
            .FirstOrDefaultAsync(station => station.Id == stationId, cancellationToken);

        if (station is null)
        {
            return NotFound();
        }

        if (!CanAcceptCommand(station, out var message))
        {
            return BadRequest(new { message });
        }

        // Only pumps 1 and 2 map to registers (5 and 6). Any other number becomes -1, so it is
        // rejected before the state string is parsed.
        var address = pumpNumber switch
        {
            1 => 5,
            2 => 6,
            _ => -1
        };

        if (address < 0)
        {
            return BadRequest(new { message = "Pump number must be 1 or 2." });
        }

        if (!TryGetHoaValue(command.State, out var value))
        {
            return BadRequest(new { message = "HOA state must be Hand, Off, or Auto." });
        }

        await _holdingRegisterClient.WriteSingleHoldingRegisterAsync(station, address, value, cancellationToken);
        _logger.LogInformation("HOA {PumpNumber} set to {State} for station {StationId}.", pumpNumber, command.State, stationId);

        return Accepted(new { message = $"HOA {pumpNumber} command accepted.", command.State });
    }

    [HttpPost("{stationId:guid}/operational-control")]
    public async Task<IActionResult> SetOperationalControl(Guid stationId, [FromBody] OperationalControlCommand command, CancellationToken cancellationToken)
    {
        var interactiveAccessError = await ValidateInteractiveAccessAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(interactiveAccessError))
        {
            return BadRequest(new { message = interactiveAccessError });
        }

        var station = await _db.LiftStations
            .FirstOrDefaultAsync(station => station.Id == stationId, cancellationToken);

        if (station is null)
        {
            return NotFound();
        }

        if (!CanAcceptCommand(station, out var message))
        {
            return BadRequest(new { message });
        }

        if (!TryGetOperationalControlValue(command.Mode, out var value))
        {
            return BadRequest(new { message = "Operational control mode must be Auto, Float, or Transducer." });
        }

        // Register 25 receives 0, 1 or 2 for Auto, Float or Transducer respectively.
        await _holdingRegisterClient.WriteSingleHoldingRegisterAsync(station, 25, value, cancellationToken);
        _logger.LogInformation("Operational control set to {Mode} for station {StationId}.", command.Mode, stationId);

        return Accepted(new { message = "Operational control command accepted.", command.Mode });
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Hand " gives 1, "off" gives 2 and "AUTO"
    /// gives 3. Zero serves as the failure value, which works because no valid state maps to it;
    /// null also yields 0.
    /// </summary>
    private static bool TryGetHoaValue(string? state, out ushort value)
    {
        value = state?.Trim().ToLowerInvariant() switch
        {
            "hand" => 1,
            "off" => 2,
            "auto" => 3,
            _ => 0
        };

        return value != 0;
    }

    /// <summary>
    /// Here 0 is a valid value (Auto), so ushort.MaxValue marks unrecognised text instead. For
    /// example, "FLOAT" gives 1 and true, while "manual" gives 65535 and false.
    /// </summary>
    private static bool TryGetOperationalControlValue(string? mode, out ushort value)
    {
        value = mode?.Trim().ToLowerInvariant() switch
        {
            "auto" => 0,
            "float" => 1,
            "transducer" => 2,
            _ => ushort.MaxValue
        };

        return value != ushort.MaxValue;
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure sets the message: license, then
    /// IsEnabled, then maintenance mode. The licensed set comes from a synchronous, untracked load
    /// of every station, separate from the tracked station passed in.
    /// </summary>
    private bool CanAcceptCommand(LiftStation station, out string message)
    {
        if (!_licenseService.GetLicensedStationIds(_db.LiftStations.AsNoTracking().ToArray()).Contains(station.Id))
        {
            message = "Station is unlicensed and cannot accept commands.";
            return false;
        }

        if (!station.IsEnabled)
        {
            message = "Station is disabled and cannot accept commands.";
            return false;
        }

        if (station.IsInMaintenanceMode)
        {
            message = "Station is in maintenance mode and cannot accept commands.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Counts the enabled stations and lets the license service decide. Callers treat a null or
    /// whitespace result as permission and any other text as the message returned with 400.
    /// </summary>
    private async Task<string?> ValidateInteractiveAccessAsync(CancellationToken cancellationToken)
    {
        var enabledStationCount = await _db.LiftStations.CountAsync(station => station.IsEnabled, cancellationToken);
        return _licenseService.ValidateInteractiveAccess(enabledStationCount);
    }

    /// <summary>
    /// State and mode arrive as plain strings and are parsed by the Try methods above, so text that
    /// is not a known value reaches the handler and is answered with a descriptive 400.
    /// </summary>
    public sealed record HoaCommand(string State);
    public sealed record OperationalControlCommand(string Mode);
}
