/*
 * Stores, for each device, how the client connects: offline, custom or server, with a server URL
 * kept only for custom mode. Reading the settings of an unknown device creates and saves a default
 * server-mode record, so the first GET also writes. Updating checks the mode and the URL, then
 * inserts or edits the record. Every action works through the shared DatabaseContext.Instance and
 * turns exceptions into a 500 that carries the exception message. Only the listing of all devices
 * requires an authenticated caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Models;
using System.Security.Claims;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("api/settings")]
public class ServerSettingsController : ControllerBase
{
    [HttpGet("getUserSettings")]
    public async Task<ActionResult<UserSettingsResponse>> GetUserSettings([FromQuery] string deviceId)
    {
        try
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return BadRequest("Device ID is required");
            }

            // The lookup is an exact DeviceId match, and FirstOrDefaultAsync gives null when no
            // record exists.
            var settings = await DatabaseContext.Instance.UserSettings
                .FirstOrDefaultAsync(s => s.DeviceId == deviceId);

            if (settings == null)
            {
                // Create default settings for new device
                settings = new UserSettings
                {
                    DeviceId = deviceId,
                    Mode = "server", // Default to server mode
                    ServerUrl = null,
                    IsValidated = true,
                    CreatedAt = DateTime.UtcNow
                };
                
                DatabaseContext.Instance.UserSettings.Add(settings);
                // The default record is saved before the reply, so later reads and updates for
                // this device find it.
                await DatabaseContext.Instance.SaveChangesAsync();
            }

            return Ok(new UserSettingsResponse
            {
                mode = settings.Mode,
                serverUrl = settings.ServerUrl,
                message = "Settings retrieved successfully"
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, $"Error retrieving settings: {ex.Message}");
        }
    }

    [HttpPost("updateUserSettings")]
    public async Task<ActionResult<UpdateSettingsResponse>> UpdateUserSettings([FromBody] UpdateUserSettingsRequest request)
    {
        try
        {
            if (string.IsNullOrEmpty(request.deviceId))
            {
                return BadRequest("Device ID is required");
            }

            // The mode is checked by exact, case-sensitive comparison, so values such as Server or
            // OFFLINE are rejected.
            if (request.mode != "offline" && request.mode != "custom" && request.mode != "server")
            {
                return BadRequest("Invalid mode. Must be 'offline', 'custom', or 'server'");
            }

            // A null or empty URL is refused only in custom mode; the other modes ignore any URL
            // that is sent.
            if (request.mode == "custom" && string.IsNullOrEmpty(request.serverUrl))
            {
                return BadRequest("Server URL is required for custom server mode");
            }

            var settings = await DatabaseContext.Instance.UserSettings
                .FirstOrDefaultAsync(s => s.DeviceId == request.deviceId);

            if (settings == null)
            {
                settings = new UserSettings
                {
                    DeviceId = request.deviceId,
                    Mode = request.mode,
                    ServerUrl = request.mode == "custom" ? request.serverUrl : null,
                    IsValidated = true,
                    CreatedAt = DateTime.UtcNow
                };
                DatabaseContext.Instance.UserSettings.Add(settings);
            }
            else
            {
                settings.Mode = request.mode;
                // Switching to offline or server clears any stored URL, so going back to custom
                // needs the URL to be sent again.
                settings.ServerUrl = request.mode == "custom" ? request.serverUrl : null;
                settings.IsValidated = true;
            }

            // A single SaveChangesAsync covers both the insert branch and the update branch.
            await DatabaseContext.Instance.SaveChangesAsync();

            return Ok(new UpdateSettingsResponse
            {
                success = true,
                message = "Settings updated successfully"
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, $"Error updating settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the other two actions, this one requires an authenticated caller. It returns the
    /// stored entities for every device as they are.
    /// </summary>
    [Authorize]
    [HttpGet("getAllUserSettings")]
    public async Task<ActionResult<List<UserSettings>>> GetAllUserSettings()
    {
        try
        {
            var allSettings = await DatabaseContext.Instance.UserSettings.ToListAsync();
            return Ok(allSettings);
        }
        catch (Exception ex)
        {
            return StatusCode(500, $"Error retrieving settings: {ex.Message}");
        }
    }
}

// Request/Response Models
public class UserSettingsResponse
{
    public string mode { get; set; } = null!;
    public string? serverUrl { get; set; }
    public string message { get; set; } = null!;
}

public class UpdateUserSettingsRequest
{
    /// <summary>
    /// Required by UpdateUserSettings: a null or empty value is rejected with 400.
    /// </summary>
    public string deviceId { get; set; } = null!;
    public string mode { get; set; } = null!; // "offline", "custom", or "server"
    public string? serverUrl { get; set; }
}

public class UpdateSettingsResponse
{
    public bool success { get; set; }
    public string message { get; set; } = null!;
}
