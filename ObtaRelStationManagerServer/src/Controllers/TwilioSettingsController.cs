/*
 * Reads and saves Twilio notification settings. Saving is gated by the same enabled-station
 * license check as the diagnostics test. Validation failures from the store come back as 400
 * responses.
 */
using Microsoft.AspNetCore.Mvc;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/settings/twilio")]
public class TwilioSettingsController : ControllerBase
{
    private readonly ITwilioSettingsStore _settingsStore;
    private readonly IStationManagerStore _store;
    private readonly StationManagerLicenseService _licenseService;

    public TwilioSettingsController(
        ITwilioSettingsStore settingsStore,
        IStationManagerStore store,
        StationManagerLicenseService licenseService)
    {
        _settingsStore = settingsStore;
        _store = store;
        _licenseService = licenseService;
    }

    [HttpGet]
    public TwilioSettings Get()
    {
        // Reading the settings is never license-checked; only saving is.
        return _settingsStore.GetSettings();
    }

    [HttpPost]
    public ActionResult<TwilioSettings> Save(TwilioSettingsUpdateRequest request)
    {
        var validationError = _licenseService.ValidateInteractiveAccess(_store.GetLiftStations().Count(station => station.IsEnabled));
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BadRequest(validationError);
        }

        try
        {
            return Ok(_settingsStore.SaveSettings(request));
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException becomes a 400 carrying its message. Any other
            // exception from the store propagates.
            return BadRequest(exception.Message);
        }
    }
}
