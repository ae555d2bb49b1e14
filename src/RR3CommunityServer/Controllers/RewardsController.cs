/*
 * Handles daily login rewards and time trials under synergy/rewards. Player-facing actions turn a
 * SynergyId into a user id with GetOrCreateUserId and reject ids of zero or less with 400. Each
 * daily claim adds a DailyRewards row, and the streak is carried forward from the newest row. Time
 * trials pair the active TimeTrials catalogue with one TimeTrialResults row per user and trial.
 * Submitting inserts or improves that row and clears RewardedAt, and claiming sets RewardedAt, so
 * each recorded time pays out once. The time-trial actions catch every exception, log it, and
 * answer with a generic 400.
 */
using Microsoft.AspNetCore.Mvc;

using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("synergy/[controller]")]
public partial class RewardsController : ControllerBase
{
    // GET /synergy/rewards/daily/{synergyId}
    [HttpGet("daily/{synergyId}")]
    public async Task<IActionResult> GetDailyReward(string synergyId)
    {
        // Get or create user from SynergyId
        int userId = await GetOrCreateUserId(synergyId);
        if (userId <= 0)
        {
            return BadRequest(new { error = "Invalid SynergyId" });
        }

        // Check if user has already claimed today's reward
        var existingReward = await App.Database.ExecuteUserDataTableAsync(
            "SELECT TOP 1 * FROM DailyRewards WHERE UserId = @p0 AND ClaimDate::date = CURRENT_DATE ORDER BY ClaimDate DESC", userId);

        // claimed is true when any DailyRewards row for this user carries today's date.
        bool claimed = !existingReward.IsEmpty;

        // Calculate streak and next reward
        var lastClaim = await App.Database.ExecuteUserDataTableAsync(
            "SELECT TOP 1 StreakCount, ExperienceReward, GoldReward FROM DailyRewards WHERE UserId = @p0 ORDER BY ClaimDate DESC", userId);

        // currentStreak is the StreakCount of the newest claim, however long ago it was made, or 0
        // when there are no claims. With 3 the text reads +30% bonus!, while the experience and
        // gold shown stay at the base 100 and 50.
        int currentStreak = lastClaim.IsEmpty ? 0 : (int)lastClaim[0]["StreakCount"];

        return Ok(new
        {
            success = true,
            claimed = claimed,
            currentStreak = currentStreak,
            nextReward = new
            {
                experience = 100, // Base daily reward
                gold = 50,        // Base daily reward
                streakBonus = "+" + (currentStreak * 10) + "% bonus!"
            }
        });
    }

    // POST /synergy/rewards/daily/{synergyId}/claim
    [HttpPost("daily/{synergyId}/claim")]
    public async Task<IActionResult> ClaimDailyReward(string synergyId)
    {
        int userId = await GetOrCreateUserId(synergyId);
        if (userId <= 0)
        {
            return BadRequest(new { error = "Invalid SynergyId" });
        }

        // Check if already claimed today
        var existingReward = await App.Database.ExecuteUserDataTableAsync(
            "SELECT TOP 1 * FROM DailyRewards WHERE UserId = @p0 AND ClaimDate::date = CURRENT_DATE", userId);

        // A row dated today ends the request with 400, so only one claim per calendar day gets
        // past this check.
        if (!existingReward.IsEmpty)
        {
            return BadRequest(new { error = "Daily reward already claimed today" });
        }

        // Calculate streak
        var lastClaim = await App.Database.ExecuteUserDataTableAsync(
            "SELECT TOP 1 StreakCount FROM DailyRewards WHERE UserId = @p0 ORDER BY ClaimDate DESC", userId);

        // The streak restarts at 1 unless the newest claim is dated exactly yesterday. A gap of
        // two or more days, or no earlier claim at all, resets it.
        int newStreak = 1;
        if (!lastClaim.IsEmpty)
        {
            int lastStreak = (int)lastClaim[0]["StreakCount"];
            // Check if last claim was yesterday
            var lastClaimDate = await App.Database.ExecuteSingleUserDataRowAsync(
                "SELECT TOP 1 ClaimDate::date as ClaimDate FROM DailyRewards WHERE UserId = @p0 ORDER BY ClaimDate DESC", userId);
            
            if (lastClaimDate.IsEmpty == false)
            {
                // ClaimDate is cut to a date in SQL so that it can match yesterday's midnight,
                // taken from DateTime.UtcNow.Date. The test is exact DateTime equality, so the
                // column has to come back as a DateTime at midnight.
                var lastDate = (DateTime)lastClaimDate["ClaimDate"];
                var yesterday = DateTime.UtcNow.Date.AddDays(-1);
                
                if (lastDate == yesterday)
                {
                    // Example: a newest row with StreakCount 3 that was claimed yesterday gives
                    // newStreak 4.
                    newStreak = lastStreak + 1;
                }
            }
        }

        // Calculate rewards with streak bonus
        int experienceReward = 100 + (newStreak * 10); // +10% per streak day
        // Both rewards grow by a fixed amount per streak day. At streak 1 they are 110 experience
        // and 55 gold, and at streak 4 they are 140 and 70.
        int goldReward = 50 + (newStreak * 5);         // +5% per streak day

        // Insert daily reward record
        await App.Database.ExecuteUserDataNonQueryAsync(
            "INSERT INTO DailyRewards (UserId, ClaimDate, ExperienceReward, GoldReward, StreakCount, ClaimedAt) VALUES (@p0, CURRENT_TIMESTAMP, @p1, @p2, @p3, CURRENT_TIMESTAMP)",
            userId, experienceReward, goldReward, newStreak);

        // The row just inserted becomes the newest claim. Tomorrow's claim reads its StreakCount,
        // and its date blocks a second claim today.
        return Ok(new
        {
            success = true,
            experience = experienceReward,
            gold = goldReward,
            streak = newStreak,
            message = "Daily reward claimed successfully!"
        });
    }

    // POST /synergy/rewards/gold/purchase
    [HttpPost("gold/purchase")]
    public async Task<IActionResult> PurchaseGold([FromBody] GoldPurchaseRequest request)
    {
        // Get or create user from SynergyId
        int userId = await GetOrCreateUserId(request.SynergyId);
        if (userId <= 0)
        {
            return BadRequest(new { success = false, error = "Invalid SynergyId" });
        }

        // RecordGoldPurchase receives the whole request, including GoldAmount and Sku. The reply's
        // newGoldBalance is the GoldAmount from the request, not a value read back from storage.
        await RecordGoldPurchase(userId, request);

        return Ok(new 
        { 
            success = true, 
            newGoldBalance = request.GoldAmount,
            message = "Gold purchase successful"
        });
    }

    // GET /synergy/rewards/timetrials
    [HttpGet("timetrials")]
    public async Task<IActionResult> GetTimeTrials()
    {
        try
        {
            // Query database for all time trials
            var timeTrialsData = await App.Database.ExecuteTableAsync(
                "SELECT Id, TrackName, Description, TargetTime, GoldReward, SynergyReward, ExperienceReward, TopScorer FROM TimeTrials WHERE IsActive = true ORDER BY Id");

            // With no active trials the reply is success with an empty array, rather than 404.
            if (timeTrialsData.IsEmpty)
            {
                return Ok(new
                {
                    success = true,
                    timeTrials = new object[] { }
                });
            }

            var timeTrials = new List<object>();

            // Convert database results to response format
            for (int i = 0; i < timeTrialsData.Rows.Count; i++)
            {
                var row = timeTrialsData.Rows[i];
                
                // Each column is hard cast: TargetTime has to come back as double and the integer
                // columns as int. A NULL in TopScorer or Description throws, and the catch below
                // turns that into the generic error.
                timeTrials.Add(new
                {
                    id = (int)row["Id"],
                    trackName = (string)row["TrackName"],
                    description = (string)row["Description"],
                    targetTime = (double)row["TargetTime"],
                    goldReward = (int)row["GoldReward"],
                    synergyReward = (int)row["SynergyReward"],
                    experienceReward = (int)row["ExperienceReward"],
                    topScorer = (string)row["TopScorer"]
                });
            }

            return Ok(new
            {
                success = true,
                timeTrials = timeTrials
            });
        }
        catch (Exception ex)
        {
            // Errors are logged together with the exception but answered as 400 with a fixed
            // message, so the client never receives the exception's details.
            Log.Error("GetTimeTrials failed", ex);
            return BadRequest(new { success = false, error = "Internal server error" });
        }
    }

    // GET /synergy/rewards/timetrials/{trialId}
    [HttpGet("timetrials/{trialId}")]
    public async Task<IActionResult> GetTimeTrial(int trialId)
    {
        try
        {
            // Query database for time trial info
            var trialData = await App.Database.ExecuteSingleRowAsync(
                "SELECT Id, TrackName, Description, TargetTime, GoldReward, SynergyReward, ExperienceReward, TopScorer FROM TimeTrials WHERE Id = @p0 AND IsActive = true", trialId);

            // An inactive trial and an unknown id both give 404, because the query only matches
            // rows where IsActive is true.
            if (trialData.IsEmpty)
            {
                return NotFound(new { success = false, error = "Time trial not found" });
            }

            // This uses the same mapping as the list endpoint, so a NULL in any cast column ends
            // up in the catch below.
            return Ok(new
            {
                success = true,
                id = (int)trialData["Id"],
                trackName = (string)trialData["TrackName"],
                description = (string)trialData["Description"],
                targetTime = (double)trialData["TargetTime"],
                goldReward = (int)trialData["GoldReward"],
                synergyReward = (int)trialData["SynergyReward"],
                experienceReward = (int)trialData["ExperienceReward"],
                topScorer = (string)trialData["TopScorer"]
            });
        }
        catch (Exception ex)
        {
            Log.Error("GetTimeTrial failed", ex);
            return BadRequest(new { success = false, error = "Internal server error" });
        }
    }

    // GET /synergy/rewards/timetrials/player/{synergyId}/results
    [HttpGet("timetrials/player/{synergyId}/results")]
    public async Task<IActionResult> GetPlayerTimeTrialResults(string synergyId, [FromQuery] int? trialId = null)
    {
        try
        {
            // Query database for user's trial results
            int userId = await GetOrCreateUserId(synergyId);
            if (userId <= 0)
            {
                return BadRequest(new { success = false, error = "Invalid SynergyId" });
            }

            // Query TimeTrialResults, filter by userId and optional trialId
            var resultsSql = @"
                SELECT ttr.TrialId, ttr.CompletionTime, ttr.IsPersonalBest, ttr.RewardedAt,
                       tt.TrackName, tt.TargetTime, tt.GoldReward, tt.SynergyReward, tt.ExperienceReward
                FROM TimeTrialResults ttr
                JOIN TimeTrials tt ON ttr.TrialId = tt.Id
                WHERE ttr.UserId = @p0";
            
            // The @p1 filter is appended only when trialId is given, and the call below passes
            // trialId.Value only in that case. The two branches must stay paired, or the number of
            // parameters will not match the SQL.
            if (trialId.HasValue)
            {
                resultsSql += " AND ttr.TrialId = @p1";
            }
            
            // The ordering clause is appended last so that it comes after the optional filter.
            resultsSql += " ORDER BY ttr.TrialId";
            
            DataTable resultsData;
            if (trialId.HasValue)
            {
                resultsData = await App.Database.ExecuteUserDataTableAsync(resultsSql, userId, trialId.Value);
            }
            else
            {
                resultsData = await App.Database.ExecuteUserDataTableAsync(resultsSql, userId);
            }

            // Return formatted results
            var results = new List<object>();
            for (int i = 0; i < resultsData.Rows.Count; i++)
            {
                var row = resultsData.Rows[i];
                
                // RewardedAt maps DBNull to null because it stays NULL until the reward is
                // claimed. The inner join with TimeTrials leaves out results whose trial row does
                // not exist.
                results.Add(new
                {
                    trialId = (int)row["TrialId"],
                    trackName = (string)row["TrackName"],
                    completionTime = (double)row["CompletionTime"],
                    targetTime = (double)row["TargetTime"],
                    goldReward = (int)row["GoldReward"],
                    synergyReward = (int)row["SynergyReward"],
                    experienceReward = (int)row["ExperienceReward"],
                    isPersonalBest = (bool)row["IsPersonalBest"],
                    rewardedAt = row["RewardedAt"] == DBNull.Value ? null : (DateTime?)row["RewardedAt"]
                });
            }

            // trialId echoes the query filter and is null when none was given.
            return Ok(new
            {
                success = true,
                userId = userId,
                trialId = trialId,
                results = results
            });
        }
        catch (Exception ex)
        {
            Log.Error("GetPlayerTimeTrialResults failed", ex);
            return BadRequest(new { success = false, error = "Internal server error" });
        }
    }

    // POST /synergy/rewards/timetrials/{trialId}/claim
    [HttpPost("timetrials/{trialId}/claim")]
    public async Task<IActionResult> ClaimTimeTrialReward(int trialId, [FromBody] ClaimRewardRequest request)
    {
        try
        {
            // Check if user has a valid result for this trial
            // Award rewards based on performance
            int userId = await GetOrCreateUserId(request.SynergyId);
            if (userId <= 0)
            {
                return BadRequest(new { success = false, error = "Invalid SynergyId" });
            }

            // Check if player has a valid result for this trial
            var resultData = await App.Database.ExecuteSingleUserDataRowAsync(
                "SELECT TrialId, CompletionTime, IsPersonalBest, RewardedAt FROM TimeTrialResults WHERE UserId = @p0 AND TrialId = @p1", 
                userId, trialId);

            // Only a submitted result can be claimed; without one the reply is 404.
            if (resultData.IsEmpty)
            {
                return NotFound(new { success = false, error = "No result found for this trial" });
            }

            // Check if reward already claimed
            if (resultData["RewardedAt"] != DBNull.Value)
            {
                // A non-null RewardedAt means this result has already paid out. SubmitTimeTrial
                // sets it back to NULL when a better time is saved, which allows one more claim.
                return BadRequest(new { success = false, error = "Reward already claimed for this trial" });
            }

            // Award rewards and update RewardedAt
            await App.Database.ExecuteUserDataNonQueryAsync(
                "UPDATE TimeTrialResults SET RewardedAt = @p0 WHERE UserId = @p1 AND TrialId = @p2",
                DateTime.UtcNow, userId, trialId);

            // Get trial info for rewards
            var trialData = await App.Database.ExecuteSingleRowAsync(
                "SELECT GoldReward, SynergyReward, ExperienceReward FROM TimeTrials WHERE Id = @p0", trialId);

            // RewardedAt is written before the reward values are read. This lookup does not filter
            // on IsActive, so a claim on a trial that is no longer active still reports that
            // trial's rewards. isPersonalBest comes from the result row as it was read before the
            // update.
            return Ok(new 
            { 
                success = true,
                message = "Time trial reward claimed successfully",
                goldReward = (int)trialData["GoldReward"],
                synergyReward = (int)trialData["SynergyReward"],
                experienceReward = (int)trialData["ExperienceReward"],
                isPersonalBest = (bool)resultData["IsPersonalBest"]
            });
        }
        catch (Exception ex)
        {
            Log.Error("ClaimTimeTrialReward failed", ex);
            return BadRequest(new { success = false, error = "Internal server error" });
        }
    }

    // POST /synergy/rewards/timetrials/{trialId}/submit
    [HttpPost("timetrials/{trialId}/submit")]
    public async Task<IActionResult> SubmitTimeTrial(int trialId, [FromBody] TimeTrialSubmission submission)
    {
        try
        {
            int userId = await GetOrCreateUserId(submission.SynergyId);
            if (userId <= 0)
            {
                return BadRequest(new { success = false, error = "Invalid SynergyId" });
            }

            // Validate the time against trial target
            var trialData = await App.Database.ExecuteSingleRowAsync(
                "SELECT Id, TargetTime FROM TimeTrials WHERE Id = @p0 AND IsActive = true", trialId);

            // Submissions are only accepted for active trials; any other id gets 404.
            if (trialData.IsEmpty)
            {
                return NotFound(new { success = false, error = "Time trial not found" });
            }

            double targetTime = (double)trialData["TargetTime"];
            
            // Check if this is a personal best
            var existingResult = await App.Database.ExecuteSingleUserDataRowAsync(
                "SELECT CompletionTime, IsPersonalBest FROM TimeTrialResults WHERE UserId = @p0 AND TrialId = @p1", 
                userId, trialId);

            // When no result is stored yet, the time counts as both a personal best and a new
            // time.
            bool isPersonalBest = true;
            bool isNewTime = true;

            if (!existingResult.IsEmpty)
            {
                double existingTime = (double)existingResult["CompletionTime"];
                // Both flags use the same strict comparison, where lower is better. With 62.5
                // stored, a submitted 61.0 gives true, while 63.0 or an equal 62.5 gives false and
                // nothing is written.
                isPersonalBest = submission.TimeSeconds < existingTime;
                isNewTime = submission.TimeSeconds < existingTime;
            }

            // Save/update result
            if (existingResult.IsEmpty)
            {
                // First time result
                await App.Database.ExecuteUserDataNonQueryAsync(
                    "INSERT INTO TimeTrialResults (UserId, TrialId, CompletionTime, IsPersonalBest, CarUsed, RewardedAt) VALUES (@p0, @p1, @p2, @p3, @p4, NULL)",
                    userId, trialId, submission.TimeSeconds, isPersonalBest, submission.CarName ?? "");
            }
            else if (isNewTime)
            {
                // Update existing result with the better time, reset RewardedAt
                await App.Database.ExecuteUserDataNonQueryAsync(
                    "UPDATE TimeTrialResults SET CompletionTime = @p0, IsPersonalBest = @p1, CarUsed = @p2, RewardedAt = NULL WHERE UserId = @p3 AND TrialId = @p4",
                    submission.TimeSeconds, isPersonalBest, submission.CarName ?? "", userId, trialId);
            }

            // SaveRecord runs on a first submission and on every improvement. It receives CarName
            // as given, while the result row stores a null CarName as an empty string.
            if (isNewTime)
            {
                await SaveRecord(trialId, userId, submission.TimeSeconds, submission.CarName);
            }

            // A slower or equal time still answers success with both flags false, so the client
            // reads isNewTime to learn whether anything was stored.
            return Ok(new
            {
                success = true,
                trialId = trialId,
                finalTime = submission.TimeSeconds,
                isPersonalBest = isPersonalBest,
                isNewTime = isNewTime,
                message = "Time trial submitted successfully"
            });
        }
        catch (Exception ex)
        {
            Log.Error("SubmitTimeTrial failed", ex);
            return BadRequest(new { success = false, error = "Internal server error" });
        }
    }
}

/// <summary>
/// JSON body of gold/purchase. SynergyId identifies the player, and GoldAmount is echoed back as
/// newGoldBalance.
/// </summary>
public class GoldPurchaseRequest
{
    public string? SynergyId { get; set; }
    public int GoldAmount { get; set; }
    public string? Sku { get; set; }
}

/// <summary>
/// JSON body of a time-trial submission. TimeSeconds is compared with the stored CompletionTime,
/// and a lower time is better.
/// </summary>
public class TimeTrialSubmission
{
    public string? SynergyId { get; set; }
    public double TimeSeconds { get; set; }
    public string? CarName { get; set; }
}

/// <summary>
/// JSON body of a time-trial claim; the trial id itself comes from the route.
/// </summary>
public class ClaimRewardRequest
{
    public string? SynergyId { get; set; }
}
