/*
 * Exposes the store's PLC tag definitions through a read-only GET endpoint and returns the store's
 * list unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/diagnostics/plc-tags")]
public class PlcTagsController : ControllerBase
{
    private readonly IStationManagerStore _store;

    public PlcTagsController(IStationManagerStore store)
    {
        _store = store;
    }

    [HttpGet]
    public IReadOnlyList<PlcTagDefinition> Get()
    {
        return _store.GetPlcTagDefinitions();
    }
}
