/*
 * Serves player progression endpoints under synergy/progression. Each action first turns a
 * SynergyId, taken from the route or the JSON body, into a numeric user id through
 * GetOrCreateUserId, and answers 400 when that id is zero or less. Reading progression and saving
 * a profile pass the id on to GetPlayerProgressionData and SavePlayerProfile. Loading reads the
 * PlayerProfile row directly through App.Database and maps its columns to JSON. The update, car
 * purchase, car upgrade and career completion actions reply by echoing fields of the request, and
 * career completion adds a fixed reward block.
 */
using Microsoft.AspNetCore.Mvc;

using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("synergy/[controller]")]
public partial class ProgressionController : ControllerBase
{
    // GET /synergy/progression/player/{synergyId}
    [HttpGet("player/{synergyId}")]
    public async Task<IActionResult> GetPlayerProgression(string synergyId)
    {
        // Every action starts with this lookup. Any id of zero or less is rejected with 400 before
        // further work, so the calls after it can assume a positive user id.
        int userId = await GetOrCreateUserId(synergyId);
        if (userId <= 0)
        {
            return BadRequest(new { error = "Invalid SynergyId" });
        }

        // The response body is whatever object GetPlayerProgressionData returns for this user id,
        // serialized as it is.
        var progression = await GetPlayerProgressionData(userId);
        return Ok(progression);
    }

    // POST /synergy/progression/player/{synergyId}/update
    [HttpPost("player/{synergyId}/update")]
    public async Task<IActionResult> UpdateProgression(string synergyId, [FromBody] ProgressionUpdate update)
    {
        int userId = await GetOrCreateUserId(synergyId);
        if (userId <= 0)
        {
            return BadRequest(new { error = "Invalid SynergyId" });
        }

        // For now, just return success
        return Ok(new
        {
            success = true,
            message = "Progression updated",
            experience = update.Experience,
            newLevel = update.NewLevel
        });
    }

    // POST /synergy/progression/car/purchase
    [HttpPost("car/purchase")]
    public async Task<IActionResult> PurchaseCar([FromBody] CarPurchaseRequest request)
    {
        // Here the SynergyId comes from the JSON body rather than the route, so it is only as
        // present as the client made it.
        int userId = await GetOrCreateUserId(request.SynergyId);
        if (userId <= 0)
        {
            return BadRequest(new { success = false, error = "Invalid SynergyId" });
        }

        // For now, just return success
        return Ok(new
        {
            success = true,
            message = "Car purchased successfully",
            carName = request.CarName,
            price = request.Price
        });
    }

    // POST /synergy/progression/car/upgrade
    [HttpPost("car/upgrade")]
    public async Task<IActionResult> UpgradeCar([FromBody] CarUpgradeRequest request)
    {
        int userId = await GetOrCreateUserId(request.SynergyId);
        if (userId <= 0)
        {
            return BadRequest(new { success = false, error = "Invalid SynergyId" });
        }

        // For now, just return success
        return Ok(new
        {
            success = true,
            message = "Car upgraded successfully",
            upgradeType = request.UpgradeType,
            upgradeLevel = request.UpgradeLevel
        });
    }

    // POST /synergy/progression/career/complete
    [HttpPost("career/complete")]
    public async Task<IActionResult> CompleteCareerEvent([FromBody] CareerEventCompletion completion)
    {
        int userId = await GetOrCreateUserId(completion.SynergyId);
        if (userId <= 0)
        {
            return BadRequest(new { success = false, error = "Invalid SynergyId" });
        }

        // The reward block is fixed at 500 experience and 1000 gold for every event id and every
        // completion time.
        return Ok(new
        {
            success = true,
            message = "Career progress updated",
            careerEventId = completion.CareerEventId,
            completionTime = completion.CompletionTime,
            rewards = new
            {
                experience = 500,
                gold = 1000
            }
        });
    }

    // POST /synergy/progression/save/{synergyId}
    [HttpPost("save/{synergyId}")]
    public async Task<IActionResult> SavePlayerData(string synergyId, [FromBody] SaveDataRequest request)
    {
        int userId = await GetOrCreateUserId(synergyId);
        if (userId <= 0)
        {
            return BadRequest(new { error = "Invalid SynergyId" });
        }

        // The save is awaited before the reply, so savedAt is the server's UTC time taken after
        // SavePlayerProfile returns.
        await SavePlayerProfile(userId, request);

        return Ok(new
        {
            success = true,
            message = "Player data saved",
            savedAt = DateTime.UtcNow
        });
    }

    // GET /synergy/progression/save/{synergyId}/load
    [HttpGet("save/{synergyId}/load")]
    public async Task<IActionResult> LoadPlayerData(string synergyId)
    {
        int userId = await GetOrCreateUserId(synergyId);
        if (userId <= 0)
        {
            return BadRequest(new { error = "Invalid SynergyId" });
        }

        // Load player data from database
        var playerProfile = await App.Database.ExecuteSingleUserDataRowAsync(
            "SELECT * FROM PlayerProfile WHERE UserId = @p0", userId);

        // An empty row means this user id has no PlayerProfile row, and that is answered with 404
        // rather than with default values.
        if (playerProfile.IsEmpty)
        {
            return NotFound(new { error = "Player data not found" });
        }

        // PlayerName, Level, Experience, Cash and Gold are hard cast, so a NULL in any of them
        // throws out of the action. ClanName and ClanTag map DBNull to null explicitly, and the as
        // DateTime? casts turn DBNull into null for the two timestamps.
        return Ok(new
        {
            success = true,
            playerName = (string)playerProfile["PlayerName"],
            level = (int)playerProfile["Level"],
            experience = (int)playerProfile["Experience"],
            cash = (int)playerProfile["Cash"],
            gold = (int)playerProfile["Gold"],
            clanName = playerProfile["ClanName"] == DBNull.Value ? null : (string)playerProfile["ClanName"],
            clanTag = playerProfile["ClanTag"] == DBNull.Value ? null : (string)playerProfile["ClanTag"],
            lastLogin = playerProfile["LastLogin"] as DateTime?,
            lastSave = playerProfile["LastSave"] as DateTime?
        });
    }
}
