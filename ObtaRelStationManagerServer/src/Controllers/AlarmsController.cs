/*
 * Serves the alarm dashboard on a GET to api/alarms, returning what the store builds with no
 * further checks.
 */
using ObtaRel.StationManager.Server.Services;
using ObtaRel.StationManager.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace ObtaRel.StationManager.Server.Controllers;

[ApiController]
[Route("api/alarms")]
public class AlarmsController(IStationManagerStore store) : ControllerBase
{
    [HttpGet]
    public AlarmDashboard Get()
    {
        return store.GetAlarmDashboard();
    }
}
