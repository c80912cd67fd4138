/*
 * Reads Twilio settings and saves them from an update request, returning TwilioSettings.
 */
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Services;

public interface ITwilioSettingsStore
{
    TwilioSettings GetSettings();

    TwilioSettings SaveSettings(TwilioSettingsUpdateRequest request);
}
