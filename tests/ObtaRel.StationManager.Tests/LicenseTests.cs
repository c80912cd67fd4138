using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;
using ObtaRel.StationManager.Stubs;

namespace ObtaRel.StationManager.Tests;

public class LicenseTests
{
    [Fact]
    public async Task StatusWithoutALicenseFileIsReadOnly()
    {
        using var factory = new StationManagerFactory();
        var status = await factory.CreateClient().GetFromJsonAsync<LicenseStatus>("api/license");

        // The factory provides no licence file, so the program starts read-only.
        Assert.Equal("No readable license file was found.", status!.StatusMessage);
        Assert.True(status.IsReadOnly);
        Assert.False(status.IsValid);
    }

    [Fact]
    public async Task ActivationIsRefusedByTheLicenseServerAndWritesNoFile()
    {
        var (licenseServer, url) = await StandIns.StartAsync(LicenseStandIn.Build);
        await using var _ = licenseServer;
        using var factory = new StationManagerFactory(new()
        {
            ["License:ActivationEndpoint"] = url + "/station-manager/licenses/activate",
            ["License:RenewalEndpoint"] = url + "/station-manager/licenses/renew"
        });
        var client = factory.CreateClient();

        var refused = await client.PostAsJsonAsync("api/license/activate", new LicenseActivationRequest { ActivationId = "ab-1234-5678" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(LicenseStandIn.RefusalMessage, (await refused.Content.ReadFromJsonAsync<LicenseStatus>())!.StatusMessage);
        Assert.False(File.Exists(StationManagerLicenseService.LicenseFilePath));

        // An ID of only whitespace counts as missing.
        var blank = await client.PostAsJsonAsync("api/license/activate", new LicenseActivationRequest { ActivationId = "  " });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Equal("Activation ID is required.", (await blank.Content.ReadFromJsonAsync<LicenseStatus>())!.StatusMessage);

        var check = await client.PostAsync("api/license/check", null);
        Assert.Equal("No activated license is available to check.", (await check.Content.ReadFromJsonAsync<LicenseStatus>())!.StatusMessage);
    }

    [Theory]
    [InlineData(false, "License is for a different machine.")]
    [InlineData(true, "License signature is invalid.")]
    public void LicenseFileForAnotherMachineOrWithABadSignatureIsRefused(bool thisMachine, string expected)
    {
        // A foreign hash fails before the signature is looked at; the signature error shows only
        // when the hash matches this machine.
        using var license = new LicenseFile(thisMachine ? new MachineNameCodeProvider().GetMachineHash() : "0123ABCD", DateTime.UtcNow);

        var status = license.CreateService().GetStatus(1);

        Assert.Equal(expected, status.StatusMessage);
        Assert.True(status.IsReadOnly);
        // An unlicensed program licenses no station, not even an enabled one.
        Assert.Empty(license.CreateService().GetLicensedStationIds([new LiftStation { Id = Guid.NewGuid(), IsEnabled = true }]));
    }

    [Fact]
    public async Task DueCheckInAsksTheRenewalEndpointAndKeepsTheFile()
    {
        var (licenseServer, url) = await StandIns.StartAsync(LicenseStandIn.Build);
        await using var _ = licenseServer;
        // Issued two days ago, so a check-in is due.
        using var license = new LicenseFile(new MachineNameCodeProvider().GetMachineHash(), DateTime.UtcNow.AddDays(-2));
        string before = File.ReadAllText(license.Path);

        var status = await license.CreateService(url + "/station-manager/licenses/renew").CheckInIfDueAsync(1, CancellationToken.None);

        // EndsWith, because the service puts its own text before the server's refusal.
        Assert.EndsWith(LicenseStandIn.RefusalMessage, status.StatusMessage);
        Assert.True(status.IsReadOnly);
        // A refused renewal leaves the licence file as it was.
        Assert.Equal(before, File.ReadAllText(license.Path));
    }

    /// <summary>
    /// A licence file in a folder of the test's own, signed with nothing that the public key
    /// accepts.
    /// </summary>
    private sealed class LicenseFile : IDisposable
    {
        public LicenseFile(string machineHash, DateTime issuedUtc)
        {
            var file = new StationManagerLicenseFile
            {
                Payload = new StationManagerLicensePayload
                {
                    ActivationId = "AB-1234",
                    MachineHash = machineHash,
                    LicenseHolder = "Riverside Utilities",
                    LicensedStations = 5,
                    IssuedUtc = issuedUtc,
                    ExpiresUtc = issuedUtc.AddDays(30)
                },
                Signature = Convert.ToBase64String(new byte[64])
            };
            // Each test gets its own folder so that Dispose can delete it whole.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(file, StationManagerLicenseJson.Options));
        }

        /// <summary>
        /// The initializer runs before the constructor body, so Path is set when the constructor
        /// writes the file.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"station-manager-license-{Guid.NewGuid():N}", "license.json");

        public StationManagerLicenseService CreateService(string renewalEndpoint = StationManagerLicenseService.RenewalEndpoint)
        {
            return new StationManagerLicenseService(
                new HttpClient(),
                new MachineNameCodeProvider(),
                NullLogger<StationManagerLicenseService>.Instance,
                Path,
                StationManagerLicenseService.PublicKeyPem,
                StationManagerLicenseService.ActivationEndpoint,
                renewalEndpoint);
        }

        public void Dispose()
        {
            Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, recursive: true);
        }
    }
}
