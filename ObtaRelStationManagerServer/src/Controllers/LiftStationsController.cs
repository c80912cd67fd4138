/*
 * Serves lift-station CRUD: listing returns summaries from the store, and a single read returns
 * the full station or 404. Saves and deletes must first pass the license service's
 * interactive-access check, which uses the count of enabled stations. A save must also name an
 * existing customer and pass an enabled-station check before the store writes it.
 */
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class LiftStationsController(IStationManagerStore store, StationManagerLicenseService licenseService) : ControllerBase
{
    [HttpGet]
    public IReadOnlyList<LiftStationSummary> Get()
    {
        return store.GetLiftStations();
    }

    [HttpGet("{id:guid}")]
    public ActionResult<LiftStation> Get(Guid id)
    {
        LiftStation? station = store.GetLiftStation(id);
        return station is null ? NotFound() : station;
    }

    [HttpPost]
    public ActionResult<LiftStation> Save(LiftStation station)
    {
        string? validationError = licenseService.ValidateInteractiveAccess(store.GetLiftStations().Count(existing => existing.IsEnabled));
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BadRequest(validationError);
        }

        // Checks run in order and each one returns early, so an unlicensed request is rejected
        // before the customer lookup happens.
        if (store.GetCustomer(station.CustomerId) is null)
        {
            return BadRequest("A lift station must be assigned to an existing customer.");
        }

        // Gets both the incoming station and the current summaries. A non-blank result blocks the
        // save with a 400.
        string? stationCountError = licenseService.ValidateEnabledStationCount(station, store.GetLiftStations());
        if (!string.IsNullOrWhiteSpace(stationCountError))
        {
            return BadRequest(stationCountError);
        }

        LiftStation saved = store.SaveLiftStation(station);
        return Ok(saved);
    }

    [HttpDelete("{id:guid}")]
    public IActionResult Delete(Guid id)
    {
        string? validationError = licenseService.ValidateInteractiveAccess(store.GetLiftStations().Count(existing => existing.IsEnabled));
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return BadRequest(validationError);
        }

        return store.DeleteLiftStation(id) ? NoContent() : NotFound();
    }
}
