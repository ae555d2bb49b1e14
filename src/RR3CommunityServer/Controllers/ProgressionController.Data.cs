/*
 * Reads and writes the player's PlayerProfile row, each call on its own short-lived GameDbContext.
 * The read never tracks and never inserts: a player with no row gets an unsaved level-1 profile,
 * so loading before the first save returns defaults. The save creates the row if needed and then
 * overwrites every field from the request.
 */
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

/// <summary>
/// The progression API's data half: the player's PlayerProfile row.
/// </summary>
public partial class ProgressionController
{
    /// <summary>
    /// Null, empty and whitespace ids give 0 without touching the database, and
    /// GetPlayerProgressionData(0) then returns the unsaved default profile.
    /// </summary>
    private static Task<int> GetOrCreateUserId(string? synergyId) => GameDbContext.GetOrCreateUserIdAsync(synergyId);

    private static async Task<object> GetPlayerProgressionData(int userId)
    {
        await using var db = new GameDbContext();
        // AsNoTracking is enough because this read is never saved back.
        var profile = await db.PlayerProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.UserId == userId)
            ?? new PlayerProfile { UserId = userId, Level = 1 };

        return new
        {
            success = true,
            userId,
            playerName = profile.PlayerName,
            level = profile.Level,
            experience = profile.Experience,
            cash = profile.Cash,
            gold = profile.Gold
        };
    }

    private static async Task SavePlayerProfile(int userId, SaveDataRequest request)
    {
        await using var db = new GameDbContext();
        var profile = await db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (profile is null)
        {
            profile = new PlayerProfile { UserId = userId };
            db.PlayerProfiles.Add(profile);
        }

        // Every field is copied as sent, so a null ClanName, ClanTag or LastLogin clears the
        // stored value.
        profile.PlayerName = request.PlayerName;
        profile.Level = request.Level;
        profile.Experience = request.Experience;
        profile.Cash = request.Cash;
        profile.Gold = request.Gold;
        profile.ClanName = request.ClanName;
        profile.ClanTag = request.ClanTag;
        // LastSave always comes from the server clock, never from the request.
        profile.LastSave = DateTime.UtcNow;
        profile.LastLogin = request.LastLogin;
        await db.SaveChangesAsync();
    }
}
