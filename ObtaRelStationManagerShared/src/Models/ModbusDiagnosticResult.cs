namespace ObtaRel.StationManager.Shared.Models;

public class ModbusDiagnosticResult
{
    public Guid LiftStationId { get; set; }

    public string StationName { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public int ModbusPort { get; set; }

    public int ModbusUnitId { get; set; }

    public int HoldingRegisterStartAddress { get; set; }

    public int HoldingRegisterCount { get; set; }

    public DateTime ReadUtc { get; set; }

    public int DurationMilliseconds { get; set; }

    public IReadOnlyList<ModbusDiagnosticTagValue> Tags { get; set; } = [];
}
