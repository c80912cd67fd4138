using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// The standard lift-station program's DS registers on a CLICK PLC. DS n is holding register
/// offset n - 1, Modbus 984 address 400001 + offset; every offset lies in the 39 registers read.
/// </summary>
public static class StandardClickPlcTagMap
{
    private const string Read = "Read";
    private const string ReadWrite = "Read/Write";
    private const string OnOff = "0 Off, 1 On";
    private const string FloatStates = "0 Untipped, 1 Tipped";
    private const string HoaStates = "1 Hand, 2 Off, 3 Auto";
    private const string OperationModes = "0 Auto, 1 Float, 2 Transducer";

    public static IReadOnlyList<PlcTagDefinition> Tags { get; } =
    [
        Tag(1, "PLC Heartbeat", "Counter the PLC advances while its program runs", Read, "Counts up"),
        Tag(2, "Tank Level", "Wet well level from the transducer", Read, "Tenths of a foot", 0.1m, "ft"),
        Tag(3, "Pump 1 Running", "Pump 1 is called to run", Read, OnOff),
        Tag(4, "Pump 2 Running", "Pump 2 is called to run", Read, OnOff),
        Tag(6, "Pump 1 HOA", "Pump 1 hand-off-auto selection", ReadWrite, HoaStates),
        Tag(7, "Pump 2 HOA", "Pump 2 hand-off-auto selection", ReadWrite, HoaStates),
        Tag(8, "Float 1", "Float switch 1", Read, FloatStates),
        Tag(9, "Float 2", "Float switch 2", Read, FloatStates),
        Tag(10, "Float 3", "Float switch 3", Read, FloatStates),
        Tag(11, "Float 4", "Float switch 4", Read, FloatStates),
        Tag(12, "Remote Silence", "Silences the alarm horn when written 1", ReadWrite, OnOff),
        Tag(13, "Alarm Light", "Station alarm light", Read, OnOff),
        Tag(14, "Alarm Horn", "Station alarm horn", Read, OnOff),
        Tag(15, "Pump 1 Amps", "Pump 1 motor current", Read, "Tenths of an amp", 0.1m, "A"),
        Tag(16, "Pump 2 Amps", "Pump 2 motor current", Read, "Tenths of an amp", 0.1m, "A"),
        Tag(25, "Operation Selected", "Level control the PLC is running on", Read, OperationModes),
        Tag(26, "Operational Control", "Level control requested by the operator", ReadWrite, OperationModes)
    ];

    private static PlcTagDefinition Tag(int dsNumber, string name, string description, string direction, string valueMeaning, decimal? scale = null, string? unit = null)
    {
        return new PlcTagDefinition
        {
            DsNumber = dsNumber,
            Offset = dsNumber - 1,
            Modbus984Address = 400001 + dsNumber - 1,
            Name = name,
            Description = description,
            Direction = direction,
            ValueMeaning = valueMeaning,
            DataType = "INT",
            Scale = scale,
            Unit = unit
        };
    }
}
