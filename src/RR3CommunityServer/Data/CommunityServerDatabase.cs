/*
 * Implements the multiplayer, ghost, rating, notification and catalogue operations on the single
 * GameDbContext it is given, so every edit in one request shares one change tracker and any
 * SaveChangesAsync commits everything pending. Matchmaking pairs two queued players into a
 * two-seat session built by NewSession. JoinAsync adds players to a session and MarkReadyAsync
 * moves it from waiting to in_progress. SubmitRaceResultAsync finishes the session once everyone
 * has submitted, updates the submitter's rating and can store a ghost through SaveGhostAsync. Most
 * methods start from a SynergyId via UserAsync, which throws when no such user exists.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Data;

/// <summary>
/// <see cref="ICommunityServerDatabase"/> over the request's <see cref="GameDbContext"/>.
/// </summary>
public class CommunityServerDatabase(GameDbContext db) : ICommunityServerDatabase
{
    /// <summary>
    /// Elo K-factor, the most one result can move a rating: at an expected score of 0.5 a win adds
    /// round(32 × 0.5) = 16 and a loss takes 16.
    /// </summary>
    private const int EloK = 32;
    /// <summary>
    /// Gap between the last player getting ready and the race start; MarkReadyAsync sets
    /// CountdownEndsAt this far past StartedAt.
    /// </summary>
    private static readonly TimeSpan Countdown = TimeSpan.FromSeconds(5);

    /// <summary>
    /// FirstAsync throws InvalidOperationException when no user has this SynergyId, so every caller
    /// needs the user to exist already.
    /// </summary>
    private Task<User> UserAsync(string synergyId) => db.Users.FirstAsync(u => u.SynergyId == synergyId);

    /// <summary>
    /// Turns a Base64 gzip ghost into its plain JSON.
    /// </summary>
    public static string Decompress(string compressedBase64)
    {
        // FromBase64String throws FormatException on text that is not Base64, and reading throws
        // InvalidDataException when the bytes are not gzip. The reader decodes as UTF-8 unless a
        // byte-order mark says otherwise.
        using var memoryStream = new MemoryStream(Convert.FromBase64String(compressedBase64));
        using var decompressor = new GZipStream(memoryStream, CompressionMode.Decompress);
        using var reader = new StreamReader(decompressor);
        return reader.ReadToEnd();
    }

    // Matchmaking: a player waiting in the same queue is matched with the newcomer into a new
    // race session; otherwise the newcomer waits. A match holds until its race has finished.

    public async Task<MatchmakingQueue> JoinMatchmakingQueueAsync(string synergyId, int queueId)
    {
        var user = await UserAsync(synergyId);
        // Rejoining returns the current entry unchanged when it is still queued, or matched to a
        // session that has not finished. A matched entry whose Session is null fails the pattern,
        // so it falls through and gets a fresh entry.
        var entry = await GetMatchmakingStatusAsync(synergyId, queueId);
        if (entry is { Status: "queued" } or { Status: "matched", Session.Status: not "finished" })
        {
            return entry;
        }

        // The new entry is only tracked at this point; the waiting query below runs in the
        // database, so it cannot pick up this unsaved row.
        entry = new MatchmakingQueue { UserId = user.Id, QueueId = queueId };
        db.MatchmakingQueue.Add(entry);

        // Oldest queued entry of any other user in the same queue, loaded with its User so that
        // user can host the session.
        var waiting = await db.MatchmakingQueue.Include(q => q.User)
            .Where(q => q.QueueId == queueId && q.Status == "queued" && q.UserId != user.Id)
            .OrderBy(q => q.QueuedAt)
            .FirstOrDefaultAsync();
        if (waiting is not null)
        {
            // The waiting player hosts slot 1 of a two-seat session with an empty track, and the
            // newcomer takes slot 2, so the session is full at once.
            var session = NewSession(waiting.User, "", 2);
            session.QueueId = queueId;
            session.Participants.Add(new RaceParticipant { User = user, Slot = 2 });
            // Both entries point at the same session, so the single save below inserts the
            // session, both participants and the new entry together.
            foreach (var matched in new[] { waiting, entry })
            {
                matched.Status = "matched";
                matched.MatchedAt = DateTime.UtcNow;
                matched.Session = session;
            }
        }

        await db.SaveChangesAsync();
        // Re-reading returns the newcomer's saved entry with its Session and, if still queued, its
        // position: alone in queue 3 it comes back queued at position 1.
        return await GetMatchmakingStatusAsync(synergyId, queueId) ?? entry;
    }

    public async Task<MatchmakingQueue?> GetMatchmakingStatusAsync(string synergyId, int queueId)
    {
        // Newest non-cancelled entry of this user in this queue; ordering by Id descending skips
        // older entries that were matched earlier.
        var entry = await db.MatchmakingQueue.Include(q => q.Session)
            .Where(q => q.User.SynergyId == synergyId && q.QueueId == queueId && q.Status != "cancelled")
            .OrderByDescending(q => q.Id)
            .FirstOrDefaultAsync();
        if (entry is { Status: "queued" })
        {
            // 1-based place among the queue's queued entries, counting only those with an Id no
            // higher than this one. With queued Ids 5, 8 and 9, entry 9 gets position 3, and it
            // gets 2 once entry 5 is matched or cancelled.
            entry.Position = await db.MatchmakingQueue
                .CountAsync(q => q.QueueId == queueId && q.Status == "queued" && q.Id <= entry.Id);
        }
        return entry;
    }

    public async Task<bool> LeaveMatchmakingQueueAsync(string synergyId, int queueId)
    {
        var entry = await GetMatchmakingStatusAsync(synergyId, queueId);
        // Only a queued entry can be left; a matched entry, or no entry at all, returns false and
        // changes nothing.
        if (entry is not { Status: "queued" })
        {
            return false;
        }
        // The row stays in the table as cancelled, and GetMatchmakingStatusAsync ignores it from
        // then on.
        entry.Status = "cancelled";
        await db.SaveChangesAsync();
        return true;
    }

    // Race sessions: the host takes the first slot; when every player is ready the countdown
    // starts and the race is in progress.

    public async Task<RaceSession> CreateRaceSessionAsync(string synergyId, string track, int maxPlayers, string? joinCode)
    {
        var session = NewSession(await UserAsync(synergyId), track, maxPlayers);
        // A non-empty caller-chosen code replaces the generated one; null or empty keeps the
        // random code.
        if (!string.IsNullOrEmpty(joinCode))
        {
            session.SessionCode = joinCode;
        }
        await db.SaveChangesAsync();
        return session;
    }

    private RaceSession NewSession(User host, string track, int maxPlayers)
    {
        // SessionCode is the first six uppercase hex digits of a new GUID's bytes. The session is
        // only tracked here, so callers must save.
        var session = new RaceSession
        {
            Host = host,
            Track = track,
            MaxPlayers = maxPlayers,
            SessionCode = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..6],
        };
        // The host always holds slot 1, so JoinAsync always has at least one slot to take the
        // maximum of.
        session.Participants.Add(new RaceParticipant { User = host, Slot = 1 });
        db.RaceSessions.Add(session);
        return session;
    }

    public async Task<RaceParticipant> JoinRaceSessionAsync(int sessionId, string synergyId)
    {
        var session = await GetRaceSessionAsync(sessionId)
            ?? throw new InvalidOperationException($"Race session {sessionId} not found");
        return await JoinAsync(session, synergyId);
    }

    public async Task<(RaceParticipant, RaceSession?)> JoinRaceSessionByCodeAsync(string joinCode, string synergyId)
    {
        // Only waiting sessions match the code, and none matching throws. Participants are loaded
        // without their User, which JoinAsync does not need because it compares UserId.
        var session = await db.RaceSessions.Include(s => s.Participants)
            .FirstOrDefaultAsync(s => s.SessionCode == joinCode && s.Status == "waiting")
            ?? throw new InvalidOperationException($"No waiting race session has join code {joinCode}");
        return (await JoinAsync(session, synergyId), session);
    }

    private async Task<RaceParticipant> JoinAsync(RaceSession session, string synergyId)
    {
        var user = await UserAsync(synergyId);
        // A user already in the session gets their existing place back, even after the race has
        // started or the session is full.
        var player = session.Participants.FirstOrDefault(p => p.UserId == user.Id);
        if (player is not null)
        {
            return player;
        }
        // New players need a waiting session with a free seat; otherwise the join throws
        // InvalidOperationException.
        if (session.Status != "waiting" || session.Participants.Count >= session.MaxPlayers)
        {
            throw new InvalidOperationException($"Race session {session.Id} is not open to join");
        }

        // The next slot is one past the highest taken, so gaps are kept: slots 1, 2 and 4 give
        // slot 5.
        player = new RaceParticipant { User = user, Slot = session.Participants.Max(p => p.Slot) + 1 };
        session.Participants.Add(player);
        await db.SaveChangesAsync();
        return player;
    }

    /// <summary>
    /// Participants come sorted by Slot with their User loaded, which MarkReadyAsync and
    /// SubmitRaceResultAsync need to match players by SynergyId.
    /// </summary>
    public Task<RaceSession?> GetRaceSessionAsync(int sessionId) =>
        db.RaceSessions.Include(s => s.Participants.OrderBy(p => p.Slot)).ThenInclude(p => p.User)
            .FirstOrDefaultAsync(s => s.Id == sessionId);

    public async Task<bool> MarkReadyAsync(int sessionId, string synergyId)
    {
        var session = await GetRaceSessionAsync(sessionId);
        // A missing session, or a user who is not in it, returns false instead of throwing.
        var player = session?.Participants.FirstOrDefault(p => p.User.SynergyId == synergyId);
        if (session is null || player is null)
        {
            return false;
        }

        player.IsReady = true;
        // The race starts only when the last player gets ready while the session is waiting. With
        // three players, the third ready sets in_progress, StartedAt to now and CountdownEndsAt 5
        // seconds later; a lone host starts a one-player race.
        if (session.Status == "waiting" && session.Participants.All(p => p.IsReady))
        {
            session.Status = "in_progress";
            session.StartedAt = DateTime.UtcNow;
            session.CountdownEndsAt = session.StartedAt + Countdown;
        }
        await db.SaveChangesAsync();
        return true;
    }

    // Ghosts: one per player and track, stored as plain JSON.

    public async Task<GhostData> UploadGhostDataAsync(string synergyId, string track, string json) =>
        await SaveGhostAsync(await UserAsync(synergyId), track, json, null);

    private async Task<GhostData> SaveGhostAsync(User user, string track, string json, double? raceTime)
    {
        // One ghost per user and track: an existing row is overwritten, otherwise a new one is
        // added.
        var ghost = await db.GhostData.FirstOrDefaultAsync(g => g.UserId == user.Id && g.Track == track);
        if (ghost is null)
        {
            ghost = new GhostData { User = user, Track = track };
            db.GhostData.Add(ghost);
        }
        ghost.TelemetryData = json;
        // A null time keeps the stored one, so a plain upload does not clear a time set by a race
        // result.
        ghost.RaceTime = raceTime ?? ghost.RaceTime;
        ghost.UploadedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return ghost;
    }

    public async Task<GhostData?> GetGhostDataAsync(string track, string? synergyId, int? rank)
    {
        var ghosts = db.GhostData.Include(g => g.User).Where(g => g.Track == track);
        // With a SynergyId, that player's ghost for the track is returned and rank is ignored.
        // Otherwise ghosts are ordered by RaceTime, then by Id, and rank picks one counting from
        // 1: rank 3 skips two, while null, 0 or negative values give the fastest.
        var ghost = synergyId is not null
            ? await ghosts.FirstOrDefaultAsync(g => g.User.SynergyId == synergyId)
            : await ghosts.OrderBy(g => g.RaceTime).ThenBy(g => g.Id).Skip(Math.Max((rank ?? 1) - 1, 0)).FirstOrDefaultAsync();
        if (ghost is not null)
        {
            // Every returned ghost counts one download, saved straight away.
            ghost.Downloads++;
            await db.SaveChangesAsync();
        }
        return ghost;
    }

    // Results and ratings: the race is finished once every player has submitted; a first place
    // counts as a win against the other players' average rating, any other place as a loss.

    public async Task<RaceParticipant> SubmitRaceResultAsync(int sessionId, string synergyId, int finishPosition, double finishTime, string? compressedGhostJson)
    {
        // A missing session throws; First throws InvalidOperationException when the user is not a
        // participant.
        var session = await GetRaceSessionAsync(sessionId)
            ?? throw new InvalidOperationException($"Race session {sessionId} not found");
        var player = session.Participants.First(p => p.User.SynergyId == synergyId);
        player.FinishPosition = finishPosition;
        player.RaceTime = finishTime;
        player.SubmittedAt = DateTime.UtcNow;
        // The session finishes when the last participant submits; earlier submissions leave its
        // status unchanged.
        if (session.Participants.All(p => p.SubmittedAt != null))
        {
            session.Status = "finished";
            session.FinishedAt = DateTime.UtcNow;
        }

        var userIds = session.Participants.Select(p => p.UserId).ToList();
        // Loads the stored ratings of all participants in one query; participants without a row
        // count as 1000 below.
        var ratings = await db.CompetitiveRatings.Where(r => userIds.Contains(r.UserId)).ToListAsync();
        var rating = ratings.FirstOrDefault(r => r.UserId == player.UserId);
        if (rating is null)
        {
            // A player's first rated result creates a row with the model's default values.
            rating = new CompetitiveRating { User = player.User };
            db.CompetitiveRatings.Add(rating);
        }
        // Opponent strength is the average rating of everyone else in the session. With no one
        // else, the player is measured against their own rating, which gives an expected score of
        // 0.5.
        var others = session.Participants.Where(p => p.UserId != player.UserId)
            .Select(p => ratings.FirstOrDefault(r => r.UserId == p.UserId)?.Rating ?? 1000).ToList();
        var opponent = others.Count > 0 ? others.Average() : rating.Rating;
        // Elo expected score. A player at 1000 against an average of 1200 gets 1 / (1 + 10^0.5) ≈
        // 0.24, so a win adds round(32 × 0.76) = 24 and a loss takes round(32 × 0.24) = 8.
        var expected = 1 / (1 + Math.Pow(10, (opponent - rating.Rating) / 400));
        // Only first place counts as a win; every other position counts as a loss.
        var won = finishPosition == 1;
        rating.Rating += (int)Math.Round(EloK * ((won ? 1 : 0) - expected));
        rating.Wins += won ? 1 : 0;
        rating.Losses += won ? 0 : 1;
        rating.LastMatchAt = DateTime.UtcNow;

        // SaveGhostAsync saves the context itself, so the result and rating changes above are
        // written together with the ghost, which keeps finishTime as its RaceTime. If Decompress
        // throws, nothing from this call is saved.
        if (!string.IsNullOrEmpty(compressedGhostJson))
        {
            await SaveGhostAsync(player.User, session.Track, Decompress(compressedGhostJson), finishTime);
        }
        await db.SaveChangesAsync();
        return player;
    }

    /// <summary>
    /// Only participants who have submitted, sorted by finish position, so an unfinished session
    /// gives a partial list.
    /// </summary>
    public Task<List<RaceParticipant>> GetRaceResultsAsync(int sessionId) =>
        db.RaceParticipants.Include(p => p.User)
            .Where(p => p.SessionId == sessionId && p.SubmittedAt != null)
            .OrderBy(p => p.FinishPosition)
            .ToListAsync();

    /// <summary>
    /// A player with no rating row gets an unsaved default one; the call throws when no user has
    /// the SynergyId.
    /// </summary>
    public async Task<CompetitiveRating> GetRatingAsync(string synergyId) =>
        await db.CompetitiveRatings.Include(r => r.User).FirstOrDefaultAsync(r => r.User.SynergyId == synergyId)
        ?? new CompetitiveRating { User = await UserAsync(synergyId) };

    /// <summary>
    /// Highest rating first, at most limit rows; only players with a stored rating appear.
    /// </summary>
    public Task<List<CompetitiveRating>> GetRatedLeaderboardAsync(int limit) =>
        db.CompetitiveRatings.Include(r => r.User).OrderByDescending(r => r.Rating).Take(limit).ToListAsync();

    // Notifications, stored per recipient.

    private IQueryable<UserNotification> NotificationsOf(string synergyId) =>
        db.Notifications.Where(n => n.RecipientSynergyId == synergyId);

    /// <summary>
    /// With unreadOnly false every notification qualifies; results are newest first, at most limit.
    /// </summary>
    public Task<List<UserNotification>> GetNotificationsAsync(string synergyId, bool unreadOnly, int limit) =>
        NotificationsOf(synergyId).Where(n => !unreadOnly || !n.IsRead)
            .OrderByDescending(n => n.CreatedAt).Take(limit).ToListAsync();

    public Task<int> GetUnreadNotificationsCountAsync(string synergyId) =>
        NotificationsOf(synergyId).CountAsync(n => !n.IsRead);

    /// <summary>
    /// ExecuteUpdateAsync runs one UPDATE in the database without loading rows, so notifications
    /// already tracked in this context keep their old IsRead in memory.
    /// </summary>
    public Task MarkAllNotificationsReadAsync(string synergyId) =>
        NotificationsOf(synergyId).ExecuteUpdateAsync(n => n.SetProperty(x => x.IsRead, true));

    /// <summary>
    /// The recipient filter means an id that belongs to another player updates nothing.
    /// </summary>
    public Task MarkNotificationReadAsync(string synergyId, int notificationId) =>
        NotificationsOf(synergyId).Where(n => n.Id == notificationId).ExecuteUpdateAsync(n => n.SetProperty(x => x.IsRead, true));

    /// <summary>
    /// This goes through the change tracker, so the returned notification carries its
    /// database-assigned Id after the save.
    /// </summary>
    public async Task<UserNotification> SendNotificationAsync(UserNotification notification)
    {
        db.Notifications.Add(notification);
        await db.SaveChangesAsync();
        return notification;
    }

    /// <summary>
    /// Deletes straight in the database; an unknown id, or one that belongs to another player,
    /// deletes nothing.
    /// </summary>
    public Task DeleteNotificationAsync(string synergyId, int notificationId) =>
        NotificationsOf(synergyId).Where(n => n.Id == notificationId).ExecuteDeleteAsync();

    // Product catalogue.

    public Task<List<CatalogItem>> GetCatalogItemsAsync(string? synergyId, string? clientSignature) =>
        db.CatalogItems.OrderBy(i => i.Id).ToListAsync();

    /// <summary>
    /// The full category list sorted by Id, the same for every caller.
    /// </summary>
    public Task<List<CatalogCategory>> GetCatalogCategoriesAsync(string? synergyId, string? clientSignature) =>
        db.CatalogCategories.OrderBy(c => c.Id).ToListAsync();

    public async Task<string?> GetDownloadUrlAsync(string? itemName, string? synergyId, string? clientSignature)
    {
        var item = await db.CatalogItems.FirstOrDefaultAsync(i => i.Name == itemName);
        // Builds a relative download path from the item's Type and Name, such as
        // /synergy/content/download/cars/car_sport; an unknown or null name gives null.
        return item is null ? null : $"/synergy/content/download/{item.Type}/{item.Name}";
    }
}
