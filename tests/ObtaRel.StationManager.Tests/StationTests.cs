/*
 * Tests the station features through the Status page rendered in bUnit, through the HTTP API and
 * through the store of a hosted server. Each test builds its own StationManagerFactory, so each
 * gets its own SQLite file. No licence file is present, so reads work, but writes and commands are
 * refused with NoLicenseMessage. That message is checked as a plain text body, as a JSON "message"
 * field and as an editor error.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ObtaRel.StationManager.Client.Pages;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Tests;

public class StationTests
{
    /// <summary>
    /// Exact text the server gives for a licensed action while no licence file can be read;
    /// comparisons are exact, so it must match character for character.
    /// </summary>
    private const string NoLicenseMessage = "No readable license file was found.";

    [Fact]
    public async Task StationsPageListsStationsAndShowsTheLicenseMessageWhenANewStationIsSaved()
    {
        using var factory = new StationManagerFactory();
        factory.Seed("Riverside Utilities", "127.0.0.1");
        await using var context = new BunitContext();
        // The page resolves this client by DI, so its API calls reach the in-process server and
        // see the seeded station.
        context.Services.AddSingleton(factory.CreateClient());

        var page = context.Render<Status>();
        page.WaitForAssertion(() => Assert.Contains("Riverside Utilities station", page.Find("tbody").TextContent));
        // The seeded station is listed but flagged, since no licence is loaded.
        Assert.Contains("Unlicensed", page.Find("tbody").TextContent);

        page.FindAll("button").Single(button => button.TextContent == "New station").Click();
        page.WaitForElement("#station-name").Change("Lakeview");
        page.Find("#station-ip-address").Change("127.0.0.2");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.Equal(NoLicenseMessage, page.Find(".editor-modal .command-error").TextContent));
        // Only the seeded station is in the store, which shows the refused save wrote nothing.
        Assert.Single(factory.InScope(services => services.GetRequiredService<IStationManagerStore>().GetLiftStations()));
    }

    [Fact]
    public async Task AutoRefreshGoesOnAfterAReloadFails()
    {
        using var factory = new StationManagerFactory();
        var (customer, _) = factory.Seed("Riverside Utilities", "127.0.0.1");
        await using var context = new BunitContext();
        // FailingHandler sits between the page and the server on calls to the status endpoint, so
        // the page meets a failed reload.
        context.Services.AddSingleton(factory.CreateDefaultClient(new FailingHandler("api/station-status", 2)));

        var page = context.Render<Status>();
        page.WaitForAssertion(() => Assert.Contains("Riverside Utilities station", page.Find("tbody").TextContent));
        // Written straight to the store after the first load, so only a later automatic reload can
        // bring this station into the table.
        factory.InScope(services => services.GetRequiredService<IStationManagerStore>()
            .SaveLiftStation(new LiftStation { CustomerId = customer.Id, Name = "Lakeview", IpAddress = "127.0.0.2" }));

        // The first auto refresh fails; the one after it shows the new station.
        page.WaitForAssertion(() => Assert.Contains("Lakeview", page.Find("tbody").TextContent), TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task StationEditorShowsTheNameRuleAndSendsNothing()
    {
        using var factory = new StationManagerFactory();
        // No address is given, so no station is seeded and the table starts at 0 stations.
        factory.Seed("Riverside Utilities");
        var posts = new CountingHandler();
        await using var context = new BunitContext();
        context.Services.AddSingleton(factory.CreateDefaultClient(posts));

        var page = context.Render<Status>();
        page.WaitForAssertion(() => Assert.Contains("0 stations", page.Markup));
        page.FindAll("button").Single(button => button.TextContent == "New station").Click();
        page.WaitForElement("#station-ip-address").Change("127.0.0.2");
        page.Find("form").Submit();

        Assert.Equal("The Name field is required.", page.Find(".validation-message").TextContent);
        // The name rule is enforced in the form: the message shows and no POST left the page.
        Assert.Equal(0, posts.Posts);
    }

    [Fact]
    public async Task StationWritesAndCommandsAnswerWithTheLicenseMessage()
    {
        using var factory = new StationManagerFactory();
        var (_, station) = factory.Seed("Riverside Utilities", "127.0.0.1");
        var client = factory.CreateClient();

        // Resaving the seeded station unchanged still needs a licence; this endpoint answers with
        // the message as a plain text body.
        var save = await client.PostAsJsonAsync("api/liftstations", station);
        Assert.Equal(HttpStatusCode.BadRequest, save.StatusCode);
        Assert.Equal(NoLicenseMessage, await save.Content.ReadAsStringAsync());

        var hoa = await client.PostAsJsonAsync($"api/station-commands/{station!.Id}/hoa/1", new { State = "Hand" });
        Assert.Equal(HttpStatusCode.BadRequest, hoa.StatusCode);
        // The command endpoint wraps the same message in a JSON object under "message".
        Assert.Equal(NoLicenseMessage, (await hoa.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["message"]);
    }

    [Fact]
    public void StoreSavesUpdatesAndDeletesAStationWithItsPollAndAlarmRows()
    {
        using var factory = new StationManagerFactory();
        var (customer, station) = factory.Seed("Riverside Utilities", "127.0.0.1");
        factory.InScope(services =>
        {
            var store = services.GetRequiredService<IStationManagerStore>();
            var db = services.GetRequiredService<StationManagerDbContext>();
            station!.Name = "Renamed";
            station.PollingIntervalSeconds = 30;
            store.SaveLiftStation(station);
            // Poll and alarm rows are added through the context so that the delete below has
            // dependent rows to remove.
            db.StationPollSnapshots.Add(new StationPollSnapshot { LiftStationId = station.Id });
            db.StationAlarmStates.Add(new StationAlarmState { LiftStationId = station.Id });
            db.SaveChanges();

            var summary = Assert.Single(store.GetLiftStations());
            // The summary carries the customer's name as well, so one tuple checks both the update
            // and that name.
            Assert.Equal(("Renamed", 30, customer.Name), (summary.Name, summary.PollingIntervalSeconds, summary.CustomerName));

            Assert.True(store.DeleteLiftStation(station.Id));
            Assert.Empty(store.GetLiftStations());
            Assert.Empty(db.StationPollSnapshots);
            Assert.Empty(db.StationAlarmStates);
        });
    }

    /// <summary>
    /// Counts POST requests as they pass and forwards every request unchanged, so the server still
    /// answers.
    /// </summary>
    private sealed class CountingHandler : DelegatingHandler
    {
        public int Posts { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Post)
            {
                Posts++;
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
