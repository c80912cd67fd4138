using System.Globalization;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Modbus;

public static class PlcTagDecoder
{
    /// <summary>
    /// An enumerated tag gives the word that its ValueMeaning lists for the raw value (for example
    /// "1 Hand, 2 Off, 3 Auto"), a scaled tag gives raw times Scale, and any other tag the raw number.
    /// </summary>
    public static string Decode(PlcTagDefinition tag, ushort[] registers)
    {
        ushort raw = registers[tag.Offset];
        foreach (string meaning in tag.ValueMeaning.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            int space = meaning.IndexOf(' ');
            if (space > 0 && ushort.TryParse(meaning[..space], CultureInfo.InvariantCulture, out ushort value) && value == raw)
            {
                return meaning[(space + 1)..];
            }
        }

        return tag.Scale is decimal scale
            ? (raw * scale).ToString(CultureInfo.InvariantCulture)
            : raw.ToString(CultureInfo.InvariantCulture);
    }
}
