/*
 * Sends a one-off test alarm notification to a single phone number so the Twilio setup can be
 * checked. The request runs three checks in order: license validation, a non-blank number, then US
 * number normalization. Each failure returns a 400. After that it builds a fixed
 * communication-type alarm, sends it through the sender's diagnostic path and reports the outcome.
 * The report also carries the saved enabled flag and the message text.
 */
using Microsoft.AspNetCore.Mvc;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/diagnostics/twilio")]
public class TwilioDiagnosticsController : ControllerBase
{
    private readonly IStationManagerStore _store;
    private readonly StationManagerLicenseService _licenseService;
    private readonly TwilioAlarmNotificationSender _sender;
    private readonly ITwilioSettingsStore _settingsStore;

    public TwilioDiagnosticsController(
        IStationManagerStore store,
        StationManagerLicenseService licenseService,
        TwilioAlarmNotificationSender sender,
        ITwilioSettingsStore settingsStore)
    {
        _store = store;
        _licenseService = licenseService;
        _sender = sender;
        _settingsStore = settingsStore;
    }

    [HttpPost("test")]
    public async Task<ActionResult<TwilioDiagnosticTestResult>> SendTest(
        [FromBody] TwilioDiagnosticTestRequest request,
        CancellationToken cancellationToken)
    {
        // The license check is based on the count of enabled lift stations. Any non-blank string
        // it returns is the rejection reason sent back.
        var validationError = _licenseService.ValidateInteractiveAccess(_store.GetLiftStations().Count(station => station.IsEnabled));
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BadRequest(validationError);
        }

        if (string.IsNullOrWhiteSpace(request.ToPhoneNumber))
        {
            return BadRequest("A destination phone number is required.");
        }

        // From here on only the normalized number is used, both for sending and in the echoed
        // result.
        if (!PhoneNumberFormatter.TryNormalizeUsPhone(request.ToPhoneNumber, out var normalizedPhone))
        {
            return BadRequest("Enter a 10-digit US number or +1 followed by 10 digits.");
        }

        var alarmRequest = new AlarmNotificationRequest(
            "Twilio diagnostics",
            "Station Manager",
            StationAlarmType.Communication,
            DateTime.UtcNow,
            "Test recipient",
            normalizedPhone,
            request.Method);
        var result = await _sender.SendDiagnosticAsync(alarmRequest, cancellationToken);

        // The message text is rebuilt from the same alarm request with the static builder rather
        // than taken from the send result. The enabled flag is read from the settings store after
        // sending.
        return new TwilioDiagnosticTestResult
        {
            Succeeded = result.Succeeded,
            TwilioEnabled = _settingsStore.GetSettings().Enabled,
            Method = request.Method,
            ToPhoneNumber = normalizedPhone,
            Message = TwilioAlarmNotificationSender.BuildMessage(alarmRequest),
            Error = result.Error,
        };
    }
}
