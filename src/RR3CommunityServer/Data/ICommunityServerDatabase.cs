/*
 * Lists the database operations behind the multiplayer, ghost, rating, notification and catalogue
 * routes, so handlers work through this contract rather than through GameDbContext directly;
 * CommunityServerDatabase implements it over one context. Players are named by SynergyId
 * throughout, and the calls that look a user up throw when no user has that id. Nullable results
 * mean a missing row, while the join and result calls throw InvalidOperationException instead.
 */
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Data;

/// <summary>
/// What the Synergy multiplayer, notification and product routes ask of the database; the
/// request step puts one in HttpContext.Items["Database"].
/// </summary>
public interface ICommunityServerDatabase
{
    Task<MatchmakingQueue> JoinMatchmakingQueueAsync(string synergyId, int queueId);
    Task<MatchmakingQueue?> GetMatchmakingStatusAsync(string synergyId, int queueId);
    Task<bool> LeaveMatchmakingQueueAsync(string synergyId, int queueId);

    Task<RaceSession> CreateRaceSessionAsync(string synergyId, string track, int maxPlayers, string? joinCode);
    Task<RaceParticipant> JoinRaceSessionAsync(int sessionId, string synergyId);
    /// <summary>
    /// Also returns the joined session, whose Participants include the new player.
    /// </summary>
    Task<(RaceParticipant, RaceSession?)> JoinRaceSessionByCodeAsync(string joinCode, string synergyId);
    Task<RaceSession?> GetRaceSessionAsync(int sessionId);
    Task<bool> MarkReadyAsync(int sessionId, string synergyId);

    Task<GhostData> UploadGhostDataAsync(string synergyId, string track, string json);
    /// <summary>
    /// A SynergyId selects that player's ghost; otherwise rank picks one counting from the fastest,
    /// starting at 1.
    /// </summary>
    Task<GhostData?> GetGhostDataAsync(string track, string? synergyId, int? rank);

    Task<RaceParticipant> SubmitRaceResultAsync(int sessionId, string synergyId, int finishPosition, double finishTime, string? compressedGhostJson);
    Task<List<RaceParticipant>> GetRaceResultsAsync(int sessionId);
    Task<CompetitiveRating> GetRatingAsync(string synergyId);
    Task<List<CompetitiveRating>> GetRatedLeaderboardAsync(int limit);

    Task<List<UserNotification>> GetNotificationsAsync(string synergyId, bool unreadOnly, int limit);
    Task<int> GetUnreadNotificationsCountAsync(string synergyId);
    Task MarkAllNotificationsReadAsync(string synergyId);
    Task MarkNotificationReadAsync(string synergyId, int notificationId);
    Task<UserNotification> SendNotificationAsync(UserNotification notification);
    Task DeleteNotificationAsync(string synergyId, int notificationId);

    Task<List<CatalogItem>> GetCatalogItemsAsync(string? synergyId, string? clientSignature);
    Task<List<CatalogCategory>> GetCatalogCategoriesAsync(string? synergyId, string? clientSignature);
    Task<string?> GetDownloadUrlAsync(string? itemName, string? synergyId, string? clientSignature);
}
