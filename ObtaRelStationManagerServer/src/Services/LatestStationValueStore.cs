using System.Collections.Concurrent;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// The decoded tag values of each station's last good poll, held in memory for the process.
/// </summary>
public class LatestStationValueStore
{
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<StationTagValue>> values = new();

    public IReadOnlyList<StationTagValue> GetValues(Guid stationId)
    {
        return values.TryGetValue(stationId, out var stationValues) ? stationValues : [];
    }

    public void SetValues(Guid stationId, IReadOnlyList<StationTagValue> stationValues)
    {
        values[stationId] = stationValues;
    }
}
