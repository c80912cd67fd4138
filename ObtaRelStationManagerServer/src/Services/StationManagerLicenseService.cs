/*
 * Decides whether Station Manager may run, and how many lift stations it may use, from a signed
 * license file kept on disk. Each status query re-reads that file and checks, in order, that it
 * parses, matches this machine's hash, carries a valid ECDSA signature over SHA-256, has not
 * expired, and covers the enabled station count. Activation and renewal post the activation ID and
 * machine hash to a license server. The returned license then passes the same machine, ID and
 * signature checks before it overwrites the file and the status is recomputed. The only state kept
 * between calls is that file.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaRel.StationManager.Server.Services;

public sealed class StationManagerLicenseService
{
    /// <summary>
    /// Default location used by the dependency-injection constructor; the longer constructor
    /// accepts any path.
    /// </summary>
    public const string LicenseFilePath = @"C:\ProgramData\ObtaRel\StationManager\license\license.json";
    public const string ActivationEndpoint = "https://license.example/station-manager/licenses/activate";
    public const string RenewalEndpoint = "https://license.example/station-manager/licenses/renew";
    /// <summary>
    /// Imported afresh on every signature check; a key that fails to import makes every license
    /// verify as invalid rather than throw.
    /// </summary>
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEk9GcAPSzwZ64qakrbBXZYPJzwGgI
7ghvlTXLbgiStxjAzuIBC+D5wu1dMsRJ0Mxp4zHkUYqlx9MAzIQHXqTsDw==
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Used as the expired-license message and also as the prefix when a check-in fails while
    /// read-only.
    /// </summary>
    private const string ReadOnlyMessage = "License check-in expired. Station Manager is in read-only mode until the license is checked.";

    /// <summary>
    /// A license issued this long ago or earlier triggers renewal in CheckInIfDueAsync: one issued
    /// at 09:00 yesterday becomes due at 09:00 today.
    /// </summary>
    public static readonly TimeSpan CheckInDueAfter = TimeSpan.FromHours(24);
    /// <summary>
    /// Expiry inside this window marks the status as due soon and also triggers renewal. For
    /// example, a license expiring in three days qualifies.
    /// </summary>
    public static readonly TimeSpan CheckInWarningWindow = TimeSpan.FromDays(7);

    private readonly IMachineCodeProvider machineCodeProvider;
    private readonly ILogger<StationManagerLicenseService> logger;
    private readonly HttpClient httpClient;
    private readonly string licenseFilePath;
    private readonly string publicKeyPem;
    private readonly string activationEndpoint;
    private readonly string renewalEndpoint;

    /// <summary>
    /// The attribute makes dependency injection pick this constructor over the one whose string
    /// parameters it could not resolve.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public StationManagerLicenseService(
        HttpClient httpClient,
        IMachineCodeProvider machineCodeProvider,
        ILogger<StationManagerLicenseService> logger)
        : this(httpClient, machineCodeProvider, logger, LicenseFilePath, PublicKeyPem, ActivationEndpoint, RenewalEndpoint)
    {
    }

    public StationManagerLicenseService(
        HttpClient httpClient,
        IMachineCodeProvider machineCodeProvider,
        ILogger<StationManagerLicenseService> logger,
        string licenseFilePath,
        string publicKeyPem,
        string activationEndpoint = ActivationEndpoint,
        string renewalEndpoint = RenewalEndpoint)
    {
        this.httpClient = httpClient;
        this.machineCodeProvider = machineCodeProvider;
        this.logger = logger;
        this.licenseFilePath = licenseFilePath;
        this.publicKeyPem = publicKeyPem;
        this.activationEndpoint = activationEndpoint;
        this.renewalEndpoint = renewalEndpoint;
    }

    /// <summary>
    /// Unreadable, foreign-machine, badly signed and expired licenses all yield read-only statuses.
    /// Exceeding the station limit is invalid but not read-only: with 5 licensed and 6 enabled,
    /// IsValid is false and IsReadOnly is false.
    /// </summary>
    public LicenseStatus GetStatus(int enabledStations)
    {
        var machineHash = machineCodeProvider.GetMachineHash();
        var license = TryReadLicense();

        if (license?.Payload is null)
        {
            return InvalidStatus(enabledStations, "No readable license file was found.", isReadOnly: true);
        }

        if (!string.Equals(license.Payload.MachineHash, machineHash, StringComparison.OrdinalIgnoreCase))
        {
            return InvalidStatus(enabledStations, "License is for a different machine.", isReadOnly: true);
        }

        // Checked after the machine hash, so a file copied from another machine reports the
        // machine mismatch even when its signature is good.
        if (!VerifySignature(license))
        {
            return InvalidStatus(enabledStations, "License signature is invalid.", isReadOnly: true);
        }

        var now = DateTime.UtcNow;
        // An expiry exactly equal to now already counts as expired.
        if (license.Payload.ExpiresUtc <= now)
        {
            return CreateStatus(license.Payload, enabledStations, false, ReadOnlyMessage, isReadOnly: true);
        }

        if (enabledStations > license.Payload.LicensedStations)
        {
            return CreateStatus(
                license.Payload,
                enabledStations,
                false,
                $"Enabled station count exceeds the licensed limit of {license.Payload.LicensedStations}.",
                isReadOnly: false);
        }

        var isCheckInDueSoon = license.Payload.ExpiresUtc <= now.Add(CheckInWarningWindow);
        return CreateStatus(
            license.Payload,
            enabledStations,
            true,
            isCheckInDueSoon ? "License check-in is due soon." : "License is active.",
            isReadOnly: false);
    }

    /// <summary>
    /// Counts the other enabled stations, excluding this one by Id so an edit is not counted twice,
    /// then adds it back if it will be enabled. With three enabled records including this station,
    /// the count is 2 + 1 = 3. Any invalid status blocks the save, including expiry, not just the
    /// limit.
    /// </summary>
    public string? ValidateEnabledStationCount(LiftStation station, IReadOnlyList<LiftStationSummary> existingStations)
    {
        var enabledStations = existingStations.Count(existing => existing.IsEnabled && existing.Id != station.Id);
        if (station.IsEnabled)
        {
            enabledStations++;
        }

        var status = GetStatus(enabledStations);
        return status.IsValid ? null : status.StatusMessage;
    }

    public HashSet<Guid> GetLicensedStationIds(IEnumerable<LiftStation> stations)
    {
        // Passing zero means the station-limit check cannot fail here, so validity depends only on
        // the file, machine, signature and expiry.
        var status = GetStatus(0);
        if (!status.IsValid)
        {
            return [];
        }

        // Ordering by name, case-insensitively, and then by Id makes the licensed subset stable.
        // With a limit of 2 and enabled stations "b", "A" and "c", the result holds A and b.
        // Math.Max turns a null or negative limit into zero.
        return stations
            .Where(station => station.IsEnabled)
            .OrderBy(station => station.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(station => station.Id)
            .Take(Math.Max(0, status.LicensedStations ?? 0))
            .Select(station => station.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Only read-only states block interactive use; an over-limit but unexpired license still
    /// allows it.
    /// </summary>
    public string? ValidateInteractiveAccess(int enabledStations)
    {
        var status = GetStatus(enabledStations);
        return status.IsReadOnly ? status.StatusMessage : null;
    }

    /// <summary>
    /// Without a readable license or a stored activation ID there is nothing to renew, so only the
    /// local status is returned and no request is made.
    /// </summary>
    public async Task<LicenseStatus> CheckInIfDueAsync(int enabledStations, CancellationToken cancellationToken)
    {
        var license = TryReadLicense();
        if (license?.Payload is null || string.IsNullOrWhiteSpace(license.Payload.ActivationId))
        {
            return GetStatus(enabledStations);
        }

        // Due when the license is at least 24 hours old or expires within seven days.
        var checkInDue = license.Payload.IssuedUtc <= DateTime.UtcNow.Subtract(CheckInDueAfter)
            || license.Payload.ExpiresUtc <= DateTime.UtcNow.Add(CheckInWarningWindow);
        if (!checkInDue)
        {
            return GetStatus(enabledStations);
        }

        return await RenewAsync(enabledStations, cancellationToken);
    }

    /// <summary>
    /// The ID is trimmed and upper-cased before sending, so a blank entry is rejected without a
    /// request. On server failure the existing file is left untouched.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string activationId, int enabledStations, CancellationToken cancellationToken)
    {
        var normalizedActivationId = NormalizeActivationId(activationId);
        if (string.IsNullOrWhiteSpace(normalizedActivationId))
        {
            return InvalidStatus(enabledStations, "Activation ID is required.", isReadOnly: true);
        }

        var result = await RequestCloudflareLicenseAsync(activationEndpoint, normalizedActivationId, cancellationToken);
        if (result.Error is not null)
        {
            return InvalidStatus(enabledStations, result.Error, isReadOnly: true);
        }

        // Non-null here because a result without an error is only built from a response whose
        // license and payload were present.
        return SaveAndCreateStatus(result.License!, normalizedActivationId, enabledStations);
    }

    /// <summary>
    /// Reuses the activation ID stored in the current file. On failure the old file is kept and its
    /// status is reported with the error appended.
    /// </summary>
    public async Task<LicenseStatus> RenewAsync(int enabledStations, CancellationToken cancellationToken)
    {
        var existingLicense = TryReadLicense();
        var activationId = existingLicense?.Payload.ActivationId;
        if (string.IsNullOrWhiteSpace(activationId))
        {
            return InvalidStatus(enabledStations, "No activated license is available to check.", isReadOnly: true);
        }

        var result = await RequestCloudflareLicenseAsync(renewalEndpoint, activationId, cancellationToken);
        if (result.Error is not null)
        {
            return CreateFailedCheckInStatus(enabledStations, result.Error);
        }

        return SaveAndCreateStatus(result.License!, activationId, enabledStations);
    }

    /// <summary>
    /// A missing file, I/O or permission errors, malformed JSON and a JSON null all give null.
    /// Other exceptions propagate to the caller.
    /// </summary>
    private StationManagerLicenseFile? TryReadLicense()
    {
        if (!File.Exists(licenseFilePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(licenseFilePath);
            return JsonSerializer.Deserialize<StationManagerLicenseFile>(json, StationManagerLicenseJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Unable to read Station Manager license file at {LicenseFilePath}.", licenseFilePath);
            return null;
        }
    }

    /// <summary>
    /// Verifies the bytes produced by StationManagerLicenseSigningData for this license. VerifyData
    /// expects the signature in the fixed-length IEEE P1363 form by default. Bad Base64, an
    /// unusable key or a crypto error returns false.
    /// </summary>
    private bool VerifySignature(StationManagerLicenseFile license)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            var signature = Convert.FromBase64String(license.Signature);
            return ecdsa.VerifyData(
                StationManagerLicenseSigningData.GetBytes(license),
                signature,
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException)
        {
            logger.LogWarning(ex, "Unable to verify Station Manager license signature.");
            return false;
        }
    }

    /// <summary>
    /// Any failure becomes a result carrying a user-facing message instead of throwing. A success
    /// whose body lacks a license or payload is also treated as a failure.
    /// </summary>
    private async Task<LicenseRequestResult> RequestCloudflareLicenseAsync(string endpoint, string activationId, CancellationToken cancellationToken)
    {
        var machineHash = machineCodeProvider.GetMachineHash();

        try
        {
            using var response = await httpClient.PostAsJsonAsync(
                endpoint,
                new CloudflareLicenseRequest
                {
                    ActivationId = activationId,
                    MachineHash = machineHash
                },
                StationManagerLicenseJson.Options,
                cancellationToken);

            // The response body is read so that the server's own explanation can be logged and
            // shown.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                logger.LogWarning(
                    "Station Manager license request failed with status {StatusCode}: {Error}",
                    response.StatusCode,
                    error);
                return LicenseRequestResult.Failed(FormatLicenseServerFailure((int)response.StatusCode, error));
            }

            var cloudflareResponse = await response.Content.ReadFromJsonAsync<CloudflareLicenseResponse>(
                StationManagerLicenseJson.Options,
                cancellationToken);

            return cloudflareResponse?.License?.Payload is null
                ? LicenseRequestResult.Failed("License server did not return a license.")
                : LicenseRequestResult.Succeeded(cloudflareResponse.License);
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Station Manager license server returned an unexpected response.");
            return LicenseRequestResult.Failed("License server returned an unexpected response.");
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "Unable to reach Station Manager license server.");
            return LicenseRequestResult.Failed("License server is unavailable: " + ex.Message);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, so this is the client's timeout. A
            // genuine cancellation still propagates.
            logger.LogWarning(ex, "Station Manager license server request timed out.");
            return LicenseRequestResult.Failed("License server request timed out.");
        }
    }
    /// <summary>
    /// Blank bodies and bodies beginning with '&lt;', such as HTML error pages, give a generic
    /// message. A JSON body's "message" property, then its "error" property, is preferred: a 404
    /// returning {"error":"Unknown activation"} yields "Unknown activation". Other text is returned
    /// trimmed.
    /// </summary>
    private static string FormatLicenseServerFailure(int statusCode, string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return $"License server request failed with status {statusCode}.";
        }

        var trimmedError = error.Trim();
        if (trimmedError.StartsWith('<'))
        {
            return $"License server request failed with status {statusCode}.";
        }

        try
        {
            using var document = JsonDocument.Parse(trimmedError);
            if (document.RootElement.TryGetProperty("message", out var messageElement))
            {
                return messageElement.GetString() ?? trimmedError;
            }

            if (document.RootElement.TryGetProperty("error", out var errorElement))
            {
                return errorElement.GetString() ?? trimmedError;
            }
        }
        catch (JsonException)
        {
        }

        return trimmedError;
    }

    /// <summary>
    /// The file is written only after the machine, activation ID and signature checks pass.
    /// GetStatus then re-reads it, so expiry and station-count rules are applied to the saved copy.
    /// </summary>
    private LicenseStatus SaveAndCreateStatus(StationManagerLicenseFile license, string activationId, int enabledStations)
    {
        var machineHash = machineCodeProvider.GetMachineHash();
        if (!string.Equals(license.Payload.MachineHash, machineHash, StringComparison.OrdinalIgnoreCase))
        {
            return InvalidStatus(enabledStations, "Activated license is for a different machine.", isReadOnly: true);
        }

        // The stored ID is normalized before comparing, and the comparison ignores case.
        if (!string.Equals(license.Payload.ActivationId, NormalizeActivationId(activationId), StringComparison.OrdinalIgnoreCase))
        {
            return InvalidStatus(enabledStations, "Activated license returned a different activation ID.", isReadOnly: true);
        }

        if (!VerifySignature(license))
        {
            return InvalidStatus(enabledStations, "Activated license signature is invalid.", isReadOnly: true);
        }

        // GetFullPath gives a relative path a directory. GetDirectoryName returns null for a root
        // path, which skips creation.
        var directoryPath = Path.GetDirectoryName(Path.GetFullPath(licenseFilePath));
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // Overwrites any previous license. Write errors are not caught.
        File.WriteAllText(licenseFilePath, JsonSerializer.Serialize(license, StationManagerLicenseJson.Options));
        return GetStatus(enabledStations);
    }

    /// <summary>
    /// The status comes from the license still on disk, and only its message changes. An expired
    /// license becomes ReadOnlyMessage followed by the server error.
    /// </summary>
    private LicenseStatus CreateFailedCheckInStatus(int enabledStations, string error)
    {
        var status = GetStatus(enabledStations);
        status.StatusMessage = status.IsReadOnly
            ? $"{ReadOnlyMessage} {error}"
            : $"License check-in failed. {error}";
        return status;
    }

    /// <summary>
    /// Carries no license details, so fields such as LicensedStations keep their defaults.
    /// IsExpired mirrors isReadOnly, and every call in this class passes true.
    /// </summary>
    private static LicenseStatus InvalidStatus(int enabledStations, string message, bool isReadOnly)
    {
        return new LicenseStatus
        {
            IsConfigured = true,
            IsValid = false,
            IsExpired = isReadOnly,
            IsReadOnly = isReadOnly,
            EnabledStations = enabledStations,
            StatusMessage = message
        };
    }

    /// <summary>
    /// Reads the clock again, so the flags reflect this moment. Due-soon excludes a license that
    /// has already expired. LastCheckedUtc is the payload's issue time.
    /// </summary>
    private static LicenseStatus CreateStatus(
        StationManagerLicensePayload payload,
        int enabledStations,
        bool isValid,
        string message,
        bool isReadOnly)
    {
        var now = DateTime.UtcNow;
        return new LicenseStatus
        {
            IsConfigured = true,
            IsValid = isValid,
            IsExpired = payload.ExpiresUtc <= now,
            IsReadOnly = isReadOnly,
            IsCheckInDueSoon = payload.ExpiresUtc > now && payload.ExpiresUtc <= now.Add(CheckInWarningWindow),
            LastCheckedUtc = payload.IssuedUtc,
            LicenseHolder = payload.LicenseHolder,
            ActivationId = payload.ActivationId,
            LicensedStations = payload.LicensedStations,
            EnabledStations = enabledStations,
            ExpiresUtc = payload.ExpiresUtc,
            StatusMessage = message
        };
    }

    /// <summary>
    /// " ab-12 " becomes "AB-12". Activation and the comparison in SaveAndCreateStatus depend on
    /// this same form.
    /// </summary>
    private static string NormalizeActivationId(string activationId)
    {
        return activationId.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The two factories set exactly one of License and Error, and callers branch on Error being
    /// null.
    /// </summary>
    private sealed class LicenseRequestResult
    {
        private LicenseRequestResult(StationManagerLicenseFile? license, string? error)
        {
            License = license;
            Error = error;
        }

        public StationManagerLicenseFile? License { get; }

        public string? Error { get; }

        public static LicenseRequestResult Succeeded(StationManagerLicenseFile license) => new(license, null);

        public static LicenseRequestResult Failed(string error) => new(null, error);
    }

    /// <summary>
    /// Request body; its JSON property names follow StationManagerLicenseJson.Options.
    /// </summary>
    private sealed class CloudflareLicenseRequest
    {
        public string ActivationId { get; set; } = string.Empty;

        public string MachineHash { get; set; } = string.Empty;
    }

    /// <summary>
    /// A missing License in the response is reported as "License server did not return a license."
    /// </summary>
    private sealed class CloudflareLicenseResponse
    {
        public StationManagerLicenseFile? License { get; set; }
    }
}
