namespace ObtaRel.StationManager.Server.Modbus;

public sealed record HoldingRegisterResult(ushort[] Registers);
