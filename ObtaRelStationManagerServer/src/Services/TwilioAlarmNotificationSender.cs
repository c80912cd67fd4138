using System.Globalization;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.Json;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// Sends alarm texts and calls through the Twilio REST API at Twilio:ApiBaseUrl, with the
/// account and token saved on the System page.
/// </summary>
public class TwilioAlarmNotificationSender(
    HttpClient httpClient,
    SqliteTwilioSettingsStore settingsStore,
    IConfiguration configuration) : IAlarmNotificationSender
{
    private const string DefaultApiBaseUrl = "https://api.twilio.com";

    /// <summary>
    /// Alarm escalation sends only while the Twilio settings are enabled.
    /// </summary>
    public Task<AlarmNotificationResult> SendAsync(AlarmNotificationRequest request, CancellationToken cancellationToken)
    {
        // Settings are read on every send, not cached, so the Enabled flag checked here is the
        // current one.
        TwilioOptions options = settingsStore.GetOptions();
        return options.Enabled
            ? SendAsync(options, request, cancellationToken)
            : Task.FromResult(new AlarmNotificationResult(false, "Twilio notifications are disabled."));
    }

    /// <summary>
    /// A test from the System page is sent even while alarm notifications are disabled.
    /// </summary>
    public Task<AlarmNotificationResult> SendDiagnosticAsync(AlarmNotificationRequest request, CancellationToken cancellationToken)
    {
        return SendAsync(settingsStore.GetOptions(), request, cancellationToken);
    }

    public static string BuildMessage(AlarmNotificationRequest request)
    {
        // AlarmedUtc is printed as it stands and labelled UTC, so callers must pass a UTC time.
        // The invariant culture keeps the digits and separators the same on any server locale.
        string alarmedUtc = request.AlarmedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        return $"Lift station alarm: {request.StationName} ({request.CustomerName}), {request.AlarmType} alarm since {alarmedUtc} UTC.";
    }

    private async Task<AlarmNotificationResult> SendAsync(TwilioOptions options, AlarmNotificationRequest request, CancellationToken cancellationToken)
    {
        // Only the first blank setting is named, checked in the order SID, token, From number.
        string? missing = string.IsNullOrWhiteSpace(options.AccountSid) ? "Account SID"
            : string.IsNullOrWhiteSpace(options.AuthToken) ? "auth token"
            : string.IsNullOrWhiteSpace(options.FromPhoneNumber) ? "From phone number"
            : null;
        if (missing is not null)
        {
            return new AlarmNotificationResult(false, $"The Twilio {missing} is not set.");
        }

        string message = BuildMessage(request);
        // request.Phone goes out as given; no normalising happens here.
        var fields = new Dictionary<string, string>
        {
            ["To"] = request.Phone,
            ["From"] = options.FromPhoneNumber
        };
        string resource;
        if (request.Method == AlarmNotificationMethod.Call)
        {
            resource = "Calls.json";
            // Escaping stops &, < and > in station or customer names from breaking the TwiML XML.
            fields["Twiml"] = $"<Response><Say>{SecurityElement.Escape(message)}</Say></Response>";
        }
        else
        {
            resource = "Messages.json";
            fields["Body"] = message;
        }

        // Trimming the slash avoids a double slash when the configured URL ends with one.
        string baseUrl = (configuration["Twilio:ApiBaseUrl"] ?? DefaultApiBaseUrl).TrimEnd('/');
        using var httpRequest = new HttpRequestMessage(
            HttpMethod.Post,
            $"{baseUrl}/2010-04-01/Accounts/{Uri.EscapeDataString(options.AccountSid)}/{resource}")
        {
            Content = new FormUrlEncodedContent(fields)
        };
        // Twilio takes HTTP Basic auth of SID:token, Base64-encoded.
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.AccountSid}:{options.AuthToken}")));

        try
        {
            using var response = await httpClient.SendAsync(httpRequest, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return new AlarmNotificationResult(true, null);
            }

            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            return new AlarmNotificationResult(false, FormatFailure((int)response.StatusCode, body));
        }
        catch (HttpRequestException exception)
        {
            return new AlarmNotificationResult(false, "Twilio is unavailable: " + exception.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancel while the caller's token is not set comes from the HttpClient timeout. A
            // cancel by the caller still throws.
            return new AlarmNotificationResult(false, "Twilio request timed out.");
        }
    }

    private static string FormatFailure(int statusCode, string body)
    {
        try
        {
            // Twilio error bodies carry a "message" field. An empty or non-JSON body throws
            // JsonException and falls back to the bare status code.
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
            {
                return $"Twilio returned {statusCode}: {message.GetString()}";
            }
        }
        catch (JsonException)
        {
        }

        return $"Twilio returned {statusCode}.";
    }
}
