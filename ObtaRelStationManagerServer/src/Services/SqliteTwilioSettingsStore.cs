/*
 * Persists Twilio settings as key/value rows in the AppSettings table and reads them back in two
 * shapes: GetSettings for display, which reports only whether a token exists, and GetOptions for
 * sending, which returns the decrypted token. SaveSettings validates and normalizes the sender
 * number, stages each key through Set, commits once with SaveChanges, and then re-reads through
 * GetSettings. Auth tokens are written with a prefix so that UnprotectAuthToken can tell protected
 * values from plain ones.
 */
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// Stores operator-entered Twilio settings in SQLite. The authentication token
/// is protected by ASP.NET Core's key management before it is written to disk.
/// </summary>
public class SqliteTwilioSettingsStore : ITwilioSettingsStore
{
    private readonly StationManagerDbContext db;
    private const string EnabledKey = "Twilio.Enabled";
    private const string AccountSidKey = "Twilio.AccountSid";
    private const string AuthTokenKey = "Twilio.AuthToken";
    private const string FromPhoneNumberKey = "Twilio.FromPhoneNumber";
    /// <summary>
    /// Marks values produced by ProtectAuthToken; a stored token without this prefix is returned
    /// exactly as stored.
    /// </summary>
    private const string ProtectedPrefix = "protected:";
    private readonly IDataProtector authTokenProtector;

    public SqliteTwilioSettingsStore(
        StationManagerDbContext db,
        IDataProtectionProvider dataProtectionProvider)
    {
        this.db = db;
        // Keep the purpose string stable. Changing it makes existing protected
        // values unreadable and forces operators to enter credentials again.
        authTokenProtector = dataProtectionProvider.CreateProtector(
            "ObtaRel.StationManager.Twilio.AuthToken");
    }

    public TwilioSettings GetSettings()
    {
        // Loads every AppSettings row into memory; ToDictionary throws if two rows share the same
        // key.
        var values = db.AppSettings.ToDictionary(setting => setting.Key, setting => setting.Value);
        // HasAuthToken is based on the decrypted value, so a stored token that can no longer be
        // unprotected reports as missing.
        string authToken = UnprotectAuthToken(Get(values, AuthTokenKey));
        return new TwilioSettings
        {
            Enabled = bool.TryParse(Get(values, EnabledKey), out bool enabled) && enabled,
            AccountSid = Get(values, AccountSidKey),
            // Never return the secret to the browser after it has been saved.
            AuthToken = string.Empty,
            FromPhoneNumber = Get(values, FromPhoneNumberKey),
            HasAuthToken = !string.IsNullOrWhiteSpace(authToken),
        };
    }

    public TwilioSettings SaveSettings(TwilioSettingsUpdateRequest request)
    {
        string sid = request.AccountSid.Trim();
        string from = request.FromPhoneNumber.Trim();
        // An empty sender number is saved as empty without validation; otherwise the normalized
        // form replaces the trimmed input.
        if (!string.IsNullOrWhiteSpace(from) &&
            !PhoneNumberFormatter.TryNormalizeUsPhone(from, out from))
        {
            throw new InvalidOperationException("Enter a 10-digit US number or +1 followed by 10 digits.");
        }

        // Set only stages changes and nothing is written until SaveChanges, so the validation
        // exception above leaves the stored settings unchanged.
        Set(EnabledKey, request.Enabled.ToString());
        Set(AccountSidKey, sid);
        Set(FromPhoneNumberKey, from);

        // Clearing takes precedence over a supplied token, and a blank token with no clear request
        // keeps the token already stored.
        if (request.ClearAuthToken)
        {
            Set(AuthTokenKey, string.Empty);
        }
        else if (!string.IsNullOrWhiteSpace(request.AuthToken))
        {
            Set(AuthTokenKey, ProtectAuthToken(request.AuthToken.Trim()));
        }

        db.SaveChanges();
        return GetSettings();
    }

    public TwilioOptions GetOptions()
    {
        var values = db.AppSettings.ToDictionary(setting => setting.Key, setting => setting.Value);
        return new TwilioOptions
        {
            Enabled = bool.TryParse(Get(values, EnabledKey), out bool enabled) && enabled,
            AccountSid = Get(values, AccountSidKey),
            AuthToken = UnprotectAuthToken(Get(values, AuthTokenKey)),
            FromPhoneNumber = Get(values, FromPhoneNumberKey),
        };
    }

    /// <summary>
    /// An absent key reads as an empty string, so callers never see null.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out string? value) ? value : string.Empty;

    private string ProtectAuthToken(string authToken)
        => ProtectedPrefix + authTokenProtector.Protect(authToken);

    private string UnprotectAuthToken(string value)
    {
        // Empty and whitespace-only values both mean no token.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // This lets an upgrade read a token stored before protection was added.
        if (!value.StartsWith(ProtectedPrefix, StringComparison.Ordinal)) return value;
        try
        {
            string protectedValue = value[ProtectedPrefix.Length..];
            return authTokenProtector.Unprotect(protectedValue);
        }
        catch (Exception)
        {
            // Protected values are machine/user scoped. Treat unreadable values as missing.
            return string.Empty;
        }
    }

    private void Set(string key, string value)
    {
        // Updates the existing row for the key or adds a new one, so each key keeps a single row
        // as long as it is written only through this method.
        var setting = db.AppSettings.FirstOrDefault(item => item.Key == key);
        if (setting is null)
        {
            db.AppSettings.Add(new AppSetting { Key = key, Value = value });
        }
        else
        {
            setting.Value = value;
        }
    }
}
