using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

/// <summary>
/// The rewards API's data half: purchases and the leaderboard record of a submitted time.
/// </summary>
public partial class RewardsController
{
    private static Task<int> GetOrCreateUserId(string? synergyId) => GameDbContext.GetOrCreateUserIdAsync(synergyId);

    private static async Task RecordGoldPurchase(int userId, GoldPurchaseRequest request)
    {
        await using var db = new GameDbContext();
        db.Purchases.Add(new Purchase { UserId = userId, ItemType = "gold", Quantity = request.GoldAmount });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Makes the submitted time the player's record on the trial, then re-ranks the trial.
    /// </summary>
    private static async Task SaveRecord(int trialId, int userId, double timeSeconds, string? carName)
    {
        await using var db = new GameDbContext();
        var record = await db.Records.FirstOrDefaultAsync(r => r.TrialId == trialId && r.UserId == userId);
        if (record is null)
        {
            record = new Record { TrialId = trialId, UserId = userId };
            db.Records.Add(record);
        }

        record.Time = TimeSpan.FromSeconds(timeSeconds).ToString(@"hh\:mm\:ss\.fff");
        record.CarUsed = carName;
        record.CreatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await db.RankRecordsAsync(trialId);
    }
}
