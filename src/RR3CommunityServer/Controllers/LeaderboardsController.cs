/*
 * Answers leaderboard queries by joining Records to Users, and to TimeTrials or CareerTrials where
 * names or trial ids are needed, plus one delete endpoint guarded by an admin key. Each action
 * opens its own RR3DbContext and reads with AsNoTracking where it only builds a response. The Rank
 * stored on each Records row is used as given for ordering, winners and player positions. The
 * delete endpoint removes one row and then calls the context's RankRecordsAsync for that trial.
 * Failures are logged to the console and answered with HTTP 500 and a short error object.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

/// <summary>
/// The [controller] token makes the base route synergy/leaderboards.
/// </summary>
[ApiController]
[Route("synergy/[controller]")] // Matches /synergy/leaderboards
public class LeaderboardsController : ControllerBase
{
    /// <summary>
    /// Gets leaderboard for a specific time trial.
    /// </summary>
    [HttpGet("timetrials/{trialId}")]
    public async Task<IActionResult> GetTimeTrialLeaderboard(
        int trialId,
        [FromQuery] int limit = 100,
        [FromQuery] string? synergyId = null)
    {
        try
        {
            using var context = new RR3DbContext();

            // If requesting player's rank
            if (!string.IsNullOrEmpty(synergyId))
            {
                // With synergyId given, the method returns early with only PlayerRank, which is
                // null when the player has no record for the trial. It skips both the trial
                // existence check and the list.
                var playerPosition = await context.Records
                    .Where(r => r.TrialId == trialId)
                    .Join(context.Users,
                        r => r.UserId,
                        u => u.Id,
                        (r, u) => new { Record = r, User = u })
                    .Where(x => x.User.SynergyId == synergyId)
                    .Select(x => (int?)x.Record.Rank)
                    .FirstOrDefaultAsync();

                return Ok(new { PlayerRank = playerPosition });
            }

            // Get top records with pagination
            var trialExists = await context.TimeTrials.AnyAsync(t => t.Id == trialId);
            // The existence check looks only at TimeTrials and runs only on the list path.
            if (!trialExists)
            {
                return NotFound(new { error = $"Trial {trialId} not found" });
            }

            // Get top records joined with user info
            var rawLeaderboard = await context.Records
                .Where(r => r.TrialId == trialId)
                .OrderBy(r => r.Rank)
                .Take(limit)
                .Join(context.Users,
                    r => r.UserId,
                    u => u.Id,
                    (r, u) => new TimeTrialLeaderboardEntry
                    {
                        Rank = r.Rank,
                        SynergyId = u.SynergyId,
                        Username = u.Username,
                        Time = r.Time,
                        CarUsed = r.CarUsed
                    })
                .AsNoTracking()
                .ToListAsync();

            // Take(limit) runs before the join, so records without a matching user drop out and
            // fewer than limit entries can come back. An empty result has the same shape as a full
            // one, with an empty Entries list.
            if (!rawLeaderboard.Any())
            {
                Console.WriteLine($"[GetTimeTrialLeaderboard] No records for trial {trialId}, returning mock data");
                return Ok(new TimeTrialLeaderboardResponse
                {
                    TrialInfo = new TimeTrialInfo
                    {
                        TrialId = trialId,
                        TrialName = $"Time Trial {trialId}",
                        TrackId = 0,
                        TrackName = "Unknown Track"
                    },
                    Entries = new List<TimeTrialLeaderboardEntry>(),
                    CurrentPlayerRank = null,
                    PlayerBestTime = null
                });
            }

            // TrialInfo is built from trialId alone with fixed name and track values. The player
            // fields are always null on this path; a player's rank comes from calling with
            // synergyId.
            return Ok(new TimeTrialLeaderboardResponse
            {
                TrialInfo = new TimeTrialInfo
                {
                    TrialId = trialId,
                    TrialName = $"Time Trial {trialId}",
                    TrackId = 0,
                    TrackName = "Unknown Track"
                },
                Entries = rawLeaderboard,
                CurrentPlayerRank = null,
                PlayerBestTime = null
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetTimeTrialLeaderboard] Error: {ex.Message}");
            return StatusCode(500, new { error = "Failed to retrieve leaderboard" });
        }
    }

    /// <summary>
    /// Gets leaderboard for a specific Career event.
    /// </summary>
    [HttpGet("career/{series}/{eventName}")]
    public async Task<IActionResult> GetCareerLeaderboard(
        string series,
        string eventName,
        [FromQuery] int limit = 100,
        [FromQuery] string? synergyId = null)
    {
        try
        {
            using var context = new RR3DbContext();

            // Get trial for this event
            var trial = await context.CareerTrials
                .FirstOrDefaultAsync(t => t.SeriesName == series && t.EventName == eventName);

            // Matching on SeriesName and EventName is exact. An unknown event returns 200
            // "success" with empty entries, not a 404.
            if (trial == null)
            {
                return Ok(new
                {
                    status = "success",
                    entries = new List<object>(),
                    playerRank = (int?)null,
                    playerBestTime = (string?)null
                });
            }

            // Get top records with user info
            var rawLeaderboard = await context.Records
                .Where(r => r.TrialId == trial.TrialId)
                .OrderBy(r => r.Rank)
                .Take(limit)
                .Join(context.Users,
                    r => r.UserId,
                    u => u.Id,
                    (r, u) => new TimeTrialLeaderboardEntry
                    {
                        Rank = r.Rank,
                        SynergyId = u.SynergyId,
                        Username = u.Username,
                        Time = r.Time,
                        CarUsed = r.CarUsed
                    })
                .AsNoTracking()
                .ToListAsync();

            // Check player rank if synergyId provided
            int? playerRank = null;
            string? playerBestTime = null;

            // The player lookup is separate from the top list, so a player ranked below limit
            // still gets a rank and time. If the player has several records, the first one the
            // database returns is used.
            if (!string.IsNullOrEmpty(synergyId))
            {
                var playerRecord = await context.Records
                    .Where(r => r.TrialId == trial.TrialId)
                    .Join(context.Users,
                        r => r.UserId,
                        u => u.Id,
                        (r, u) => new { r.Rank, r.Time, u.SynergyId })
                    .Where(x => x.SynergyId == synergyId)
                    .FirstOrDefaultAsync();

                if (playerRecord != null)
                {
                    playerRank = playerRecord.Rank;
                    playerBestTime = playerRecord.Time;
                }
            }

            return Ok(new
            {
                status = "success",
                series,
                eventName,
                entries = rawLeaderboard,
                playerRank,
                playerBestTime
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetCareerLeaderboard] Error: {ex.Message}");
            return StatusCode(500, new { error = "Failed to retrieve career leaderboard" });
        }
    }

    /// <summary>
    /// Gets global Top 100 records for a specific metric.
    /// </summary>
    [HttpGet("global/top100")]
    public async Task<IActionResult> GetGlobalTop100([FromQuery] string metric = "records")
    {
        try
        {
            using var context = new RR3DbContext();

            Dictionary<int, int> topRecords;

            // metric is compared case-insensitively, and the response echoes it as the caller
            // spelled it.
            switch (metric.ToLower())
            {
                case "records":
                    // Count total records per user
                    var recordCounts = await context.Records
                        .GroupBy(r => r.UserId)
                        .Select(g => new { UserId = g.Key, Count = g.Count() })
                        .AsNoTracking()
                        .ToListAsync();

                    // The database does the grouping; the descending sort and the cut to 100
                    // happen in memory. Users with equal counts keep no defined order relative to
                    // each other.
                    topRecords = recordCounts
                        .OrderByDescending(r => r.Count)
                        .Take(100)
                        .ToDictionary(r => r.UserId, r => r.Count);
                    break;

                // A win is a record whose stored Rank is 1.
                case "wins":
                    // Get most 1st place finishes
                    var winCounts = await context.Records
                        .Where(r => r.Rank == 1)
                        .GroupBy(r => r.UserId)
                        .Select(g => new { UserId = g.Key, Count = g.Count() })
                        .AsNoTracking()
                        .ToListAsync();

                    topRecords = winCounts
                        .OrderByDescending(r => r.Count)
                        .Take(100)
                        .ToDictionary(r => r.UserId, r => r.Count);
                    break;

                default:
                    // Any other metric ends here with 400, before users are loaded.
                    return BadRequest(new { error = "Invalid metric. Use 'records' or 'wins'" });
            }

            // Get user details for top players
            var userIds = topRecords.Keys.ToList();
            // One query loads all top users, matching Users.Id against the grouped UserId values.
            var users = await context.Users
                .Where(u => userIds.Contains(u.Id))
                .AsNoTracking()
                .ToListAsync();

            // Build ranked list
            var rankedList = topRecords
                .Select((kvp, index) =>
                {
                    // The rank is the position in topRecords, which was filled in descending count
                    // order. Counts of 7, 5 and 5 give ranks 1, 2 and 3, with no shared ranks. An
                    // unmatched user shows as "Unknown".
                    var user = users.FirstOrDefault(u => u.UserId == kvp.Key);
                    return new
                    {
                        rank = index + 1,
                        userId = kvp.Key,
                        username = user?.Username ?? "Unknown",
                        value = kvp.Value
                    };
                })
                .ToList();

            return Ok(new
            {
                status = "success",
                metric,
                entries = rankedList
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetGlobalTop100] Error: {ex.Message}");
            return StatusCode(500, new { error = "Failed to retrieve global Top 100" });
        }
    }

    /// <summary>
    /// Gets all records for a specific user.
    /// </summary>
    [HttpGet("player/{synergyId}/records")]
    public async Task<IActionResult> GetPlayerRecords(string synergyId)
    {
        try
        {
            using var context = new RR3DbContext();

            // Get user
            var user = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId);

            if (user == null)
            {
                return NotFound(new { error = "Player not found" });
            }

            // Get all records with trial and track info
            var rawRecords = await context.Records
                .Where(r => r.UserId == user.UserId)
                .OrderBy(r => r.TrialId)
                .Join(context.TimeTrials,
                    r => r.TrialId,
                    t => t.Id,
                    (r, t) => new
                    {
                        r.TrialId,
                        TrialName = t.Name,
                        r.Rank,
                        r.Time,
                        r.CarUsed,
                        r.CreatedAt
                    })
                .AsNoTracking()
                .ToListAsync();

            // Records are inner-joined to TimeTrials, so a record whose TrialId has no TimeTrials
            // row is left out of the list. The list is ordered by TrialId.
            return Ok(new
            {
                status = "success",
                synergyId,
                username = user.Username,
                records = rawRecords
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetPlayerRecords] Error: {ex.Message}");
            return StatusCode(500, new { error = "Failed to retrieve player records" });
        }
    }

    /// <summary>
    /// Compares records between two players.
    /// </summary>
    [HttpGet("compare/{synergyId1}/{synergyId2}")]
    public async Task<IActionResult> CompareRecords(string synergyId1, string synergyId2)
    {
        try
        {
            using var context = new RR3DbContext();

            // Get both users
            var user1 = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId1);
            var user2 = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId2);

            if (user1 == null || user2 == null)
            {
                return NotFound(new { error = "One or both players not found" });
            }

            // Get records for both users
            var record1 = await context.Records
                .Where(r => r.UserId == user1.UserId)
                .ToDictionaryAsync(r => r.TrialId, r => new { r.Rank, r.Time });

            // Both dictionaries are keyed by TrialId. If a user holds two records for the same
            // trial, ToDictionaryAsync throws and the request ends in the 500 branch.
            var record2 = await context.Records
                .Where(r => r.UserId == user2.UserId)
                .ToDictionaryAsync(r => r.TrialId, r => new { r.Rank, r.Time });

            // Find common trials
            var commonTrialIds = record1.Keys.Intersect(record2.Keys).ToList();

            // Get trial names for common trials
            var trials = await context.TimeTrials
                .Where(t => commonTrialIds.Contains(t.Id))
                .AsNoTracking()
                .ToListAsync();

            // Only trials both players have records on are compared. The lower Rank wins and equal
            // ranks go to player two, so ranks 3 and 3 name synergyId2. Trial names fall back to
            // "Unknown".
            var comparisons = commonTrialIds
                .Select(trialId =>
                {
                    var trial = trials.FirstOrDefault(t => t.Id == trialId);
                    return new
                    {
                        trialId,
                        trialName = trial?.Name ?? "Unknown",
                        player1Rank = record1[trialId].Rank,
                        player1Time = record1[trialId].Time,
                        player2Rank = record2[trialId].Rank,
                        player2Time = record2[trialId].Time,
                        winner = record1[trialId].Rank < record2[trialId].Rank ? synergyId1 : synergyId2
                    };
                })
                .OrderBy(c => c.trialId)
                .ToList();

            // Every comparison names exactly one winner, so the two win counts add up to the
            // number of comparisons.
            return Ok(new
            {
                status = "success",
                player1 = new { synergyId = synergyId1, username = user1.Username },
                player2 = new { synergyId = synergyId2, username = user2.Username },
                comparisons,
                player1Wins = comparisons.Count(c => c.winner == synergyId1),
                player2Wins = comparisons.Count(c => c.winner == synergyId2)
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CompareRecords] Error: {ex.Message}");
            return StatusCode(500, new { error = "Failed to compare records" });
        }
    }

    /// <summary>
    /// Admin endpoint: Delete leaderboard entry by ID
    /// </summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteLeaderboardEntry(int id, [FromQuery] string? adminKey = null)
    {
        try
        {
            // Verify admin key
            var expectedAdminKey = Environment.GetEnvironmentVariable("ADMIN_KEY");
            // The request is refused when ADMIN_KEY is unset or empty, so the endpoint stays
            // closed unless configured. Otherwise the supplied key must match it exactly,
            // including case.
            if (string.IsNullOrEmpty(expectedAdminKey) || adminKey != expectedAdminKey)
            {
                return Unauthorized(new { error = "Invalid admin key" });
            }

            using var context = new RR3DbContext();

            var entry = await context.Records.FirstOrDefaultAsync(r => r.RecordId == id);

            if (entry == null)
            {
                return NotFound(new { error = $"Leaderboard entry {id} not found" });
            }

            // Remove only marks the tracked entity. Its TrialId and UserId are still readable
            // afterwards, and the row leaves the database at SaveChangesAsync.
            context.Records.Remove(entry);

            var trialId = entry.TrialId;
            var userId = entry.UserId;

            // Get user for response
            var user = await context.Users.FirstOrDefaultAsync(u => u.Id == userId);

            Console.WriteLine($"[DeleteLeaderboardEntry] Admin deleted entry {id} - Trial {trialId}, User: {user?.Username}");

            // The save comes before RankRecordsAsync so that the ranking runs against the table
            // without the deleted row.
            await context.SaveChangesAsync();

            // Recalculate ranks
            var remainingEntries = await context.RankRecordsAsync(trialId);

            // remainingEntries reports the size of whatever RankRecordsAsync returned for the
            // trial.
            return Ok(new
            {
                status = "success",
                message = $"Leaderboard entry {id} deleted successfully",
                trialId = trialId,
                userId = userId,
                remainingEntries = remainingEntries.Count
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeleteLeaderboardEntry] Error: {ex.Message}");
            return StatusCode(500, new { error = "Failed to delete leaderboard entry" });
        }
    }
}
