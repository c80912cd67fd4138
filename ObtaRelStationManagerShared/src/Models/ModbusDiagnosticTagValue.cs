namespace ObtaRel.StationManager.Shared.Models;

public class ModbusDiagnosticTagValue
{
    public int DsNumber { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int Offset { get; set; }

    public int Modbus984Address { get; set; }

    public ushort RawValue { get; set; }

    public string DecodedValue { get; set; } = string.Empty;

    public string? Unit { get; set; }
}
