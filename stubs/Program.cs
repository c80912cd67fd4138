// Stand-in for the outside parts a lift-station manager server talks to: starts the PLC,
// Twilio and licence server stand-ins together and runs them until Ctrl+C or SIGTERM.
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;

namespace ObtaRel.StationManager.Stubs;

public static class StubProgram
{
    public static async Task Main(string[] args)
    {
        var plcAddress = IPAddress.Loopback;
        var plcPort = 502;
        var twilioUrl = "http://127.0.0.1:5081";
        var licenseUrl = "http://127.0.0.1:5082";
        var initial = new List<(int Offset, ushort Value)>();

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            string? NextValue() => i + 1 < args.Length ? args[++i] : null;
            switch (arg)
            {
                case "--plc-address":
                    if (!IPAddress.TryParse(NextValue(), out var parsed))
                    {
                        Fail("--plc-address needs an IP address.");
                        return;
                    }

                    plcAddress = parsed;
                    break;
                case "--plc-port":
                    if (!int.TryParse(NextValue(), NumberStyles.None, CultureInfo.InvariantCulture, out plcPort)
                        || plcPort > 65535)
                    {
                        Fail("--plc-port needs a port number 0..65535.");
                        return;
                    }

                    break;
                case "--twilio-url":
                    twilioUrl = NextValue() ?? "";
                    if (twilioUrl.Length == 0)
                    {
                        Fail("--twilio-url needs a url.");
                        return;
                    }

                    break;
                case "--license-url":
                    licenseUrl = NextValue() ?? "";
                    if (licenseUrl.Length == 0)
                    {
                        Fail("--license-url needs a url.");
                        return;
                    }

                    break;
                default:
                    var parts = arg.Split('=');
                    if (parts.Length != 2
                        || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
                        || offset > 38
                        || !ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                    {
                        Fail($"Bad argument '{arg}': expected offset=value with offset 0..38 and value 0..65535.");
                        return;
                    }

                    initial.Add((offset, value));
                    break;
            }
        }

        await using var plc = new PlcStandIn(plcAddress, plcPort);
        foreach (var (offset, value) in initial)
        {
            plc.Registers[offset] = value;
        }

        var twilio = TwilioStandIn.Build(twilioUrl);
        var license = LicenseStandIn.Build(licenseUrl);
        try
        {
            plc.Start();
            Console.WriteLine($"PLC stand-in (Modbus TCP) listening on {plc.LocalEndpoint}");
            await twilio.StartAsync();
            Console.WriteLine($"Twilio stand-in listening on {string.Join(", ", twilio.Urls)}");
            await license.StartAsync();
            Console.WriteLine($"Licence stand-in listening on {string.Join(", ", license.Urls)}");
            Console.WriteLine("Press Ctrl+C to stop.");

            var stopped = new TaskCompletionSource();
            using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            await stopped.Task;

            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                stopped.TrySetResult();
            }
        }
        finally
        {
            Console.WriteLine("Stopping stand-ins.");
            await license.StopAsync();
            await twilio.StopAsync();
            await license.DisposeAsync();
            await twilio.DisposeAsync();
        }
    }

    private static void Fail(string message)
    {
        Console.Error.WriteLine(message);
        Environment.ExitCode = 1;
    }
}
