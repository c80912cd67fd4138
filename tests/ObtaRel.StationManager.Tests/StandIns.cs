using System.Net;
using Microsoft.AspNetCore.Builder;
using ObtaRel.StationManager.Stubs;

namespace ObtaRel.StationManager.Tests;

/// <summary>
/// Starts the stand-ins from stubs/ inside the test: HTTP ones on a free loopback port, a PLC on
/// port 502 of a loopback address of the test's own so that tests never share one.
/// </summary>
public static class StandIns
{
    private static int nextPlcAddress = 10;

    public static IPAddress NextLoopbackAddress()
    {
        return IPAddress.Parse($"127.0.0.{Interlocked.Increment(ref nextPlcAddress)}");
    }

    public static PlcStandIn StartPlc(params (int Offset, ushort Value)[] registers)
    {
        var plc = new PlcStandIn(NextLoopbackAddress());
        foreach (var (offset, value) in registers)
        {
            plc.Registers[offset] = value;
        }

        plc.Start();
        return plc;
    }

    public static async Task<(WebApplication App, string Url)> StartAsync(Func<string, WebApplication> build)
    {
        var app = build("http://127.0.0.1:0");
        await app.StartAsync();
        return (app, app.Urls.Single());
    }
}
