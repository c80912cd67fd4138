/*
 * Reports and changes the license state, passing the number of currently enabled lift stations to
 * the license service on every route. Activation and renewal return the resulting status as 200
 * when it is valid and as 400 when it is not, with the status still in the body either way.
 */
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class LicenseController(IStationManagerStore store, StationManagerLicenseService licenseService) : ControllerBase
{
    [HttpGet]
    public LicenseStatus Get()
    {
        // This is a plain status read: unlike the POST routes, it returns an invalid status
        // without turning it into an error code.
        int enabledStationCount = store.GetLiftStations().Count(station => station.IsEnabled);
        return licenseService.GetStatus(enabledStationCount);
    }

    [HttpPost("activate")]
    public async Task<ActionResult<LicenseStatus>> Activate(LicenseActivationRequest request, CancellationToken cancellationToken)
    {
        int enabledStationCount = store.GetLiftStations().Count(station => station.IsEnabled);
        LicenseStatus status = await licenseService.ActivateAsync(request.ActivationId, enabledStationCount, cancellationToken);
        return status.IsValid ? Ok(status) : BadRequest(status);
    }

    [HttpPost("renew")]
    public async Task<ActionResult<LicenseStatus>> Renew(CancellationToken cancellationToken)
    {
        // Renew simply runs Check, so both routes call RenewAsync and answer the same way.
        return await Check(cancellationToken);
    }

    [HttpPost("check")]
    public async Task<ActionResult<LicenseStatus>> Check(CancellationToken cancellationToken)
    {
        int enabledStationCount = store.GetLiftStations().Count(station => station.IsEnabled);
        LicenseStatus status = await licenseService.RenewAsync(enabledStationCount, cancellationToken);
        return status.IsValid ? Ok(status) : BadRequest(status);
    }
}
