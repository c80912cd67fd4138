namespace ObtaRel.StationManager.Shared.Models;

public class PlcTagDefinition
{
    public int DsNumber { get; set; }

    public int Offset { get; set; }

    public int Modbus984Address { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Direction { get; set; } = string.Empty;

    public string ValueMeaning { get; set; } = string.Empty;

    public string DataType { get; set; } = string.Empty;

    public decimal? Scale { get; set; }

    public string? Unit { get; set; }
}
