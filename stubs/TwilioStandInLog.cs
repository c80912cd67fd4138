// Stand-in for the Twilio REST API: the record of everything it accepted, for tests to read.
using System.Collections.Concurrent;

namespace ObtaRel.StationManager.Stubs;

public sealed class TwilioStandInLog
{
    public ConcurrentQueue<TwilioStandInEntry> Accepted { get; } = new();
}
