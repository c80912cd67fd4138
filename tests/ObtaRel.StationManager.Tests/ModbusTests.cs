using System.Net;
using System.Net.Http.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ObtaRel.StationManager.Client.Pages;
using ObtaRel.StationManager.Server.Modbus;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Tests;

public class ModbusTests
{
    /// <summary>
    /// Single throws if the map has no tag of that name or more than one.
    /// </summary>
    private static PlcTagDefinition TagNamed(string name) => StandardClickPlcTagMap.Tags.Single(tag => tag.Name == name);

    [Fact]
    public async Task LiveReadRefusesAnUnlicensedStation()
    {
        using var factory = new StationManagerFactory();
        // The factory has no licence, so the seeded station is unlicensed.
        var (_, station) = factory.Seed("Riverside Utilities", "127.0.0.1");

        var response = await factory.CreateClient().PostAsync($"api/modbus-diagnostics/{station!.Id}/read-live", null);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Station is unlicensed and cannot be polled.", (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["message"]);
    }

    [Fact]
    public async Task ClientReadsThePlcAndTheTagsDecodeByName()
    {
        // Pairs are register offset and value. Tank Level 52 reads as 5.2 and Pump 1 Amps 123 as
        // 12.3, one decimal place.
        await using var plc = StandIns.StartPlc((1, 52), (5, 1), (7, 1), (12, 1), (14, 123), (24, 2));
        var station = new LiftStation { IpAddress = plc.LocalEndpoint.Address.ToString() };

        var read = await new ModbusTcpHoldingRegisterClient().ReadHoldingRegistersAsync(station, CancellationToken.None);

        // The client reads 39 registers, offsets 0 to 38.
        Assert.Equal(39, read.Registers.Length);
        var decoded = StandardClickPlcTagMap.Tags.ToDictionary(tag => tag.Name, tag => PlcTagDecoder.Decode(tag, read.Registers));
        Assert.Equal("5.2", decoded["Tank Level"]);
        Assert.Equal("Hand", decoded["Pump 1 HOA"]);
        Assert.Equal("Tipped", decoded["Float 1"]);
        Assert.Equal("Untipped", decoded["Float 2"]);
        Assert.Equal("On", decoded["Alarm Light"]);
        Assert.Equal("Off", decoded["Alarm Horn"]);
        Assert.Equal("12.3", decoded["Pump 1 Amps"]);
        Assert.Equal("Transducer", decoded["Operation Selected"]);
        Assert.Equal("Auto", decoded["Operational Control"]);
    }

    [Fact]
    public async Task HoaWriteIsReadBack()
    {
        await using var plc = StandIns.StartPlc((6, 3));
        var station = new LiftStation { IpAddress = plc.LocalEndpoint.Address.ToString() };
        var client = new ModbusTcpHoldingRegisterClient();

        // Writes 2 over the 3 at offset 6; reading it back gives Off.
        await client.WriteSingleHoldingRegisterAsync(station, 6, 2, CancellationToken.None);

        var read = await client.ReadHoldingRegistersAsync(station, CancellationToken.None);
        Assert.Equal("Off", PlcTagDecoder.Decode(TagNamed("Pump 2 HOA"), read.Registers));
    }

    [Fact]
    public async Task WriteOutsideTheRegistersEndsInTheDevicesException()
    {
        await using var plc = StandIns.StartPlc();
        var station = new LiftStation { IpAddress = plc.LocalEndpoint.Address.ToString() };

        // Offset 40 lies outside the 39 registers, so the device answers with Modbus exception
        // code 2, an illegal data address.
        var error = await Assert.ThrowsAsync<IOException>(() =>
            new ModbusTcpHoldingRegisterClient().WriteSingleHoldingRegisterAsync(station, 40, 1, CancellationToken.None));

        Assert.Contains("exception code 2", error.Message);
    }

    [Fact]
    public async Task ReadWhereNothingListensNamesTheAddress()
    {
        // Nothing listens at this address; 502 is the Modbus TCP port.
        var station = new LiftStation { IpAddress = StandIns.NextLoopbackAddress().ToString() };

        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            new ModbusTcpHoldingRegisterClient().ReadHoldingRegistersAsync(station, CancellationToken.None));

        Assert.Contains($"{station.IpAddress}:502", error.Message);
    }

    /// <summary>
    /// Word tags give their words and scaled tags divide by ten; a raw value with no word, such as
    /// 0 for an HOA, gives the number itself.
    /// </summary>
    [Theory]
    [InlineData("Pump 1 HOA", 3, "Auto")]
    [InlineData("Operational Control", 1, "Float")]
    [InlineData("Pump 1 HOA", 0, "0")]
    [InlineData("Tank Level", 7, "0.7")]
    [InlineData("PLC Heartbeat", 1234, "1234")]
    public void DecoderGivesWordsScaledValuesOrTheRawNumber(string tagName, ushort raw, string expected)
    {
        var tag = TagNamed(tagName);
        var registers = new ushort[39];
        registers[tag.Offset] = raw;

        Assert.Equal(expected, PlcTagDecoder.Decode(tag, registers));
    }

    [Fact]
    public async Task TagMapAgreesWithTheCommandOffsetsAndTheRegistersRead()
    {
        using var factory = new StationManagerFactory();
        var tags = (await factory.CreateClient().GetFromJsonAsync<List<PlcTagDefinition>>("api/diagnostics/plc-tags"))!;

        Assert.All(tags, tag => Assert.InRange(tag.Offset, 0, 38));
        // In 984 addressing, offset 0 is holding register 400001.
        Assert.All(tags, tag => Assert.Equal(400001 + tag.Offset, tag.Modbus984Address));
        var byOffset = tags.ToDictionary(tag => tag.Offset, tag => tag.Name);
        Assert.Equal("Pump 1 HOA", byOffset[5]);
        Assert.Equal("Pump 2 HOA", byOffset[6]);
        Assert.Equal("Remote Silence", byOffset[11]);
        Assert.Equal("Operational Control", byOffset[25]);
    }

    [Fact]
    public async Task SystemPageShowsTheOtherPanelsAndTheErrorWhenTheTagMapFailsToLoad()
    {
        using var factory = new StationManagerFactory();
        await using var context = new BunitContext();
        // The first request for the tag map fails with 500.
        context.Services.AddSingleton(factory.CreateDefaultClient(new FailingHandler("api/diagnostics/plc-tags", 1)));

        var page = context.Render<Diagnostics>();

        // The failure shows up as an error toast, and the other panels still finish loading.
        page.WaitForAssertion(() => Assert.Contains("500", page.Find(".toast-stack .command-toast.error").TextContent));
        Assert.DoesNotContain("Loading license...", page.Markup);
        Assert.DoesNotContain("Loading Twilio settings...", page.Markup);
    }
}
