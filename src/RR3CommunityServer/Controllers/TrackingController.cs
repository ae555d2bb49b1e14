/*
 * Accepts client tracking events at tracking/api/core, one at a time or as a list. Each request is
 * answered with an empty success SynergyResponse, and the events are not read.
 */
using Microsoft.AspNetCore.Mvc;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("tracking/api/core")]
public class TrackingController : ControllerBase
{
    [HttpPost("logEvent")]
    public ActionResult<SynergyResponse<object>> LogEvent([FromBody] TrackingEvent trackingEvent)
    {
        // Stub: Always return success
        return Ok(new SynergyResponse<object>(null));
    }

    [HttpPost("logEvents")]
    public ActionResult<SynergyResponse<object>> LogEvents([FromBody] List<TrackingEvent> events)
    {
        // Stub: Always return success
        return Ok(new SynergyResponse<object>(null));
    }
}
