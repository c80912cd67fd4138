/*
 * Abstracts Modbus holding-register access per lift station. It offers a bulk read returning a
 * result, and a single-register write at an offset.
 */
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Modbus;

public interface IHoldingRegisterClient
{
    Task<HoldingRegisterResult> ReadHoldingRegistersAsync(LiftStation station, CancellationToken cancellationToken);

    Task WriteSingleHoldingRegisterAsync(LiftStation station, int offset, ushort value, CancellationToken cancellationToken);
}
