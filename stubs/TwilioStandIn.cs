// Stand-in for the Twilio REST API: accepts text messages and voice calls, sends nothing.
using System.Security.Cryptography;
using System.Text;

namespace ObtaRel.StationManager.Stubs;

public static class TwilioStandIn
{
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton<TwilioStandInLog>();

        var app = builder.Build();
        app.MapPost("/2010-04-01/Accounts/{sid}/Messages.json",
            (string sid, HttpRequest request, TwilioStandInLog log) => Accept("Message", "Body", "SM", sid, request, log));
        app.MapPost("/2010-04-01/Accounts/{sid}/Calls.json",
            (string sid, HttpRequest request, TwilioStandInLog log) => Accept("Call", "Twiml", "CA", sid, request, log));
        return app;
    }

    private static async Task<IResult> Accept(
        string kind, string contentField, string sidPrefix, string sid, HttpRequest request, TwilioStandInLog log)
    {
        var authError = CheckAuth(sid, request.Headers.Authorization.ToString());
        if (authError is not null)
        {
            return Results.Json(new { message = "Authentication failed: " + authError }, statusCode: 401);
        }

        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var to = form["To"].ToString();
        var from = form["From"].ToString();
        var content = form[contentField].ToString();
        if (string.IsNullOrWhiteSpace(to))
        {
            return Missing("A 'To' phone number is required.");
        }

        if (string.IsNullOrWhiteSpace(from))
        {
            return Missing("A 'From' phone number is required.");
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            return Missing($"A '{contentField}' is required.");
        }

        var what = kind == "Message" ? "text" : "call";
        Console.WriteLine($"Twilio stand-in: {what} to {to} from {from}: {content}");
        log.Accepted.Enqueue(new TwilioStandInEntry(kind, sid, to, from, content));

        var newSid = sidPrefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        return Results.Json(new { sid = newSid, status = "queued" }, statusCode: 201);
    }

    private static IResult Missing(string message) => Results.Json(new { message }, statusCode: 400);

    // Returns null when the credentials are acceptable, else the reason they are not.
    private static string? CheckAuth(string sid, string header)
    {
        const string prefix = "Basic ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return "no basic credentials were given.";
        }

        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header[prefix.Length..].Trim()));
        }
        catch (FormatException)
        {
            return "the credentials are not valid base64.";
        }

        var colon = decoded.IndexOf(':');
        if (colon < 0)
        {
            return "the credentials have no password.";
        }

        if (decoded[..colon] != sid)
        {
            return "the username does not match the account SID.";
        }

        // Any non-empty password passes here, unlike Twilio, which also checks it against the
        // account's auth token.
        return colon == decoded.Length - 1 ? "the password is empty." : null;
    }
}
