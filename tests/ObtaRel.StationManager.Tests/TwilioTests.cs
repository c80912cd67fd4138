/*
 * Tests Twilio alarm delivery against a local Twilio API app that logs each request it accepts,
 * plus settings storage and the licence gate. StartAsync brings up that app on a free loopback
 * port and points Twilio:ApiBaseUrl at it. Tests then save settings in a DI scope and call the
 * sender. They check results and the app's log together, so they can tell a failure that sent
 * nothing from one the API refused. AnswerHandler replaces the network with a fixed reply to test
 * error reporting.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;
using ObtaRel.StationManager.Stubs;

namespace ObtaRel.StationManager.Tests;

public class TwilioTests
{
    /// <summary>
    /// A fixed UTC time keeps the built message text the same on every run; the method is Text, and
    /// tests switch to Call with a with-expression.
    /// </summary>
    private static readonly AlarmNotificationRequest Request = new(
        "North", "Riverside Utilities", StationAlarmType.StationCondition, new DateTime(2026, 12, 13, 8, 30, 0, DateTimeKind.Utc),
        "Dana", "+15555550100", AlarmNotificationMethod.Text);

    private static async Task<(StationManagerFactory Factory, WebApplication Twilio)> StartAsync()
    {
        var (twilio, url) = await StandIns.StartAsync(TwilioStandIn.Build);
        // The caller disposes both; the factory is declared after the app, so it is disposed
        // first.
        return (new StationManagerFactory(new() { ["Twilio:ApiBaseUrl"] = url }), twilio);
    }

    private static void SaveSettings(IServiceProvider services, bool enabled, string authToken = "secret-token")
    {
        // The from number is given in a loose format; the log later shows it as +15555550199, so
        // the store or sender normalises it.
        services.GetRequiredService<SqliteTwilioSettingsStore>().SaveSettings(new TwilioSettingsUpdateRequest
        {
            Enabled = enabled,
            AccountSid = "AC0123",
            AuthToken = authToken,
            FromPhoneNumber = "(555) 555-0199"
        });
    }

    [Fact]
    public async Task TestNotificationWithoutLicenseAnswersWithTheLicenseMessage()
    {
        using var factory = new StationManagerFactory();
        // No licence file exists, so the diagnostic endpoint refuses before any Twilio settings
        // matter.
        var response = await factory.CreateClient().PostAsJsonAsync("api/diagnostics/twilio/test",
            new TwilioDiagnosticTestRequest { ToPhoneNumber = "5555550100" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("No readable license file was found.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SenderDeliversTextsAndCallsToTheApi()
    {
        var (factory, twilio) = await StartAsync();
        await using var _ = twilio;
        using var __ = factory;

        var results = await factory.InScopeAsync(async services =>
        {
            SaveSettings(services, enabled: true);
            var sender = services.GetRequiredService<IAlarmNotificationSender>();
            return new[]
            {
                await sender.SendAsync(Request, CancellationToken.None),
                await sender.SendAsync(Request with { Method = AlarmNotificationMethod.Call, StationName = "A & B" }, CancellationToken.None)
            };
        });

        Assert.All(results, result => Assert.True(result.Succeeded, result.Error));
        var accepted = twilio.Services.GetRequiredService<TwilioStandInLog>().Accepted.ToArray();
        // Requests arrive in call order: the text first, then the voice call.
        Assert.Equal(["Message", "Call"], accepted.Select(entry => entry.Kind));
        Assert.All(accepted, entry => Assert.Equal(("AC0123", "+15555550100", "+15555550199"), (entry.AccountSid, entry.To, entry.From)));
        Assert.Equal(TwilioAlarmNotificationSender.BuildMessage(Request), accepted[0].Content);
        // The station name is XML-escaped into the spoken Say element, so "A & B" becomes "A &amp;
        // B".
        Assert.StartsWith("<Response><Say>Lift station alarm: A &amp; B (Riverside Utilities)", accepted[1].Content);
    }

    [Fact]
    public async Task DisabledSettingsStopAlarmsButNotTheDiagnosticTest()
    {
        var (factory, twilio) = await StartAsync();
        await using var _ = twilio;
        using var __ = factory;

        var (alarm, diagnostic) = await factory.InScopeAsync(async services =>
        {
            SaveSettings(services, enabled: false);
            // The concrete sender is resolved because SendDiagnosticAsync is not taken from
            // IAlarmNotificationSender here.
            var sender = services.GetRequiredService<TwilioAlarmNotificationSender>();
            return (await sender.SendAsync(Request, CancellationToken.None), await sender.SendDiagnosticAsync(Request, CancellationToken.None));
        });

        Assert.False(alarm.Succeeded);
        Assert.True(diagnostic.Succeeded, diagnostic.Error);
        // One accepted request, from the diagnostic: Enabled=false blocks alarms only.
        Assert.Single(twilio.Services.GetRequiredService<TwilioStandInLog>().Accepted);
    }

    [Fact]
    public async Task MissingTokenFailsWithoutARequestAndARefusalReachesTheError()
    {
        var (factory, twilio) = await StartAsync();
        await using var _ = twilio;
        using var __ = factory;

        var (missingToken, refused) = await factory.InScopeAsync(async services =>
        {
            // An empty token is saved, so the sender must fail before making any request.
            SaveSettings(services, enabled: true, authToken: "");
            var missing = await services.GetRequiredService<TwilioAlarmNotificationSender>().SendDiagnosticAsync(Request, CancellationToken.None);

            SaveSettings(services, enabled: true);
            var refusingApi = new HttpClient(new AnswerHandler(HttpStatusCode.Unauthorized, """{"code":20003,"message":"Authenticate"}"""));
            // Built by hand with a client on AnswerHandler, so this request never reaches the
            // local app and every reply is the same 401.
            var sender = new TwilioAlarmNotificationSender(refusingApi, services.GetRequiredService<SqliteTwilioSettingsStore>(), services.GetRequiredService<IConfiguration>());
            return (missing, await sender.SendAsync(Request, CancellationToken.None));
        });

        Assert.Equal((false, "The Twilio auth token is not set."), (missingToken.Succeeded, missingToken.Error));
        Assert.Empty(twilio.Services.GetRequiredService<TwilioStandInLog>().Accepted);
        // The error joins the HTTP status with the "message" field of the JSON body.
        Assert.Equal((false, "Twilio returned 401: Authenticate"), (refused.Succeeded, refused.Error));
    }

    [Fact]
    public async Task SettingsKeepTheTokenProtectedAndClearIt()
    {
        using var factory = new StationManagerFactory();
        factory.InScope(services =>
        {
            SaveSettings(services, enabled: true);
            var store = services.GetRequiredService<ITwilioSettingsStore>();
            // Reads the raw stored row, untracked, to see what is really written to the database.
            var stored = services.GetRequiredService<StationManagerDbContext>().AppSettings.AsNoTracking().Single(setting => setting.Key == "Twilio.AuthToken").Value;
            Assert.StartsWith("protected:", stored);
            Assert.DoesNotContain("secret-token", stored);

            var settings = store.GetSettings();
            // GetSettings reports that a token exists but returns it empty, while GetOptions gives
            // the sender the plain token.
            Assert.Equal((true, "AC0123", "+15555550199", true, ""), (settings.Enabled, settings.AccountSid, settings.FromPhoneNumber, settings.HasAuthToken, settings.AuthToken));
            Assert.Equal("secret-token", services.GetRequiredService<SqliteTwilioSettingsStore>().GetOptions().AuthToken);

            // ClearAuthToken wins over the new token given alongside it.
            var cleared = store.SaveSettings(new TwilioSettingsUpdateRequest { AccountSid = "AC0123", AuthToken = "new", ClearAuthToken = true });
            Assert.False(cleared.HasAuthToken);
            // A request with no account SID and only a short from number is refused with an
            // exception.
            Assert.Throws<InvalidOperationException>(() => store.SaveSettings(new TwilioSettingsUpdateRequest { FromPhoneNumber = "555-0100" }));
        });

        // The store works directly, but the HTTP settings endpoint is still behind the licence
        // check.
        var response = await factory.CreateClient().PostAsJsonAsync("api/settings/twilio", new TwilioSettingsUpdateRequest());
        Assert.Equal("No readable license file was found.", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Answers every request with the same status and JSON body, with no network involved.
    /// </summary>
    private sealed class AnswerHandler(HttpStatusCode status, string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json) });
        }
    }
}
