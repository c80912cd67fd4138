/*
 * Serves read-only station statuses over HTTP. Each request goes straight to the injected store,
 * with no filtering here.
 */
using Microsoft.AspNetCore.Mvc;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/station-status")]
public class StationStatusController : ControllerBase
{
    private readonly IStationManagerStore _store;

    public StationStatusController(IStationManagerStore store)
    {
        _store = store;
    }

    [HttpGet]
    public IReadOnlyList<StationStatus> Get()
    {
        return _store.GetStationStatuses();
    }

    [HttpGet("{id:guid}")]
    public ActionResult<StationStatus> Get(Guid id)
    {
        var status = _store.GetStationStatus(id);
        // A null status from the store becomes a 404. Otherwise the status converts implicitly
        // into a 200 result.
        return status is null ? NotFound() : status;
    }
}
