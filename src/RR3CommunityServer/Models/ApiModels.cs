/*
 * Holds the request and reply shapes of the server's JSON API. A generic Synergy envelope and an
 * error type come first, followed by plain property bags grouped by device, progression,
 * multiplayer, notification, social and leaderboard routes. None of these types touches the
 * database or checks its values. Their initializers, such as empty strings, empty lists and eight
 * seats, are the values a body carries when the JSON leaves a field out.
 */
namespace RR3CommunityServer.Models;

/// <summary>
/// The Synergy reply envelope; its JSON reads success, message and data.
/// </summary>
public class SynergyResponse<T>
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }

    /// <summary>
    /// Leaves Success false and both other fields null, the blank shape a deserializer fills in.
    /// </summary>
    public SynergyResponse()
    {
    }

    /// <summary>
    /// Success reply. Data may still be null, and Message stays null.
    /// </summary>
    public SynergyResponse(T? data)
    {
        Success = true;
        Data = data;
    }

    /// <summary>
    /// Failure reply with a message and no data.
    /// </summary>
    public static SynergyResponse<T> Error(string message) => new() { Success = false, Message = message };
}

/// <summary>
/// Code and message are fixed at construction and read-only afterwards.
/// </summary>
public class SynergyErrorResponse(string code, string message)
{
    public string Code { get; } = code;
    public string Message { get; } = message;
}

/// <summary>
/// Id defaults to 0 when unset, while UserId stays null.
/// </summary>
public class SimpleResponse
{
    public string? Status { get; set; }
    public string? Message { get; set; }
    public int? UserId { get; set; }
    public int Id { get; set; }
}

// Device and tracking API

public class DeviceIdResponse
{
    /// <summary>
    /// These properties keep the lowercase names they are declared with, unlike the PascalCase used
    /// elsewhere in this file.
    /// </summary>
    public string deviceId { get; set; } = "";
    public int userId { get; set; }
}

public class AnonUidResponse
{
    public string anonUid { get; set; } = "";
    public string playerEmail { get; set; } = "";
}

public class TrackingEvent
{
    public string? EventType { get; set; }
    public long Timestamp { get; set; }
}

// Progression API

public class ProgressionUpdate
{
    public int Experience { get; set; }
    public int NewLevel { get; set; }
}

public class CarPurchaseRequest
{
    public string? SynergyId { get; set; }
    public string? CarName { get; set; }
    public int Price { get; set; }
}

public class CarUpgradeRequest
{
    public string? SynergyId { get; set; }
    public string? UpgradeType { get; set; }
    public int UpgradeLevel { get; set; }
}

public class CareerEventCompletion
{
    public string? SynergyId { get; set; }
    public string? CareerEventId { get; set; }
    public double CompletionTime { get; set; }
}

/// <summary>
/// The fields that the save writes to PlayerProfile and the load returns.
/// </summary>
public class SaveDataRequest
{
    /// <summary>
    /// PlayerName defaults to an empty string, so a save that leaves it out writes an empty name
    /// rather than null.
    /// </summary>
    public string PlayerName { get; set; } = "";
    public int Level { get; set; }
    public int Experience { get; set; }
    public int Cash { get; set; }
    public int Gold { get; set; }
    /// <summary>
    /// SavePlayerProfile copies these three as given, so leaving one out clears the value stored on
    /// the profile.
    /// </summary>
    public string? ClanName { get; set; }
    public string? ClanTag { get; set; }
    public DateTime? LastLogin { get; set; }
}

// Multiplayer API

public class JoinMatchmakingRequest
{
    public int QueueId { get; set; }
}

public class MatchmakingStatusResponse
{
    public int QueueId { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// A 1-based place in the queue, counted the way GetMatchmakingStatusAsync counts it.
    /// </summary>
    public int Position { get; set; }
    public long JoinedAtUnix { get; set; }
    public int? SessionId { get; set; }
}

public class CreateRaceSessionRequest
{
    public string Track { get; set; } = "";
    /// <summary>
    /// Eight seats when the request leaves MaxPlayers out. A non-empty JoinCode replaces the random
    /// six-character code.
    /// </summary>
    public int MaxPlayers { get; set; } = 8;
    public string? JoinCode { get; set; }
}

public class RaceSessionResponse
{
    public int Id { get; set; }
    public string Track { get; set; } = "";
    public string Status { get; set; } = "";
    public int MaxPlayers { get; set; }
    public int CurrentPlayerCount { get; set; }
    public int? QueueId { get; set; }
    /// <summary>
    /// Nullable because a session has no countdown until every player is ready.
    /// </summary>
    public long? CountdownEndsAt { get; set; }
    public List<RacePlayerResponse> Players { get; set; } = [];
}

public class RacePlayerResponse
{
    public int UserId { get; set; }
    public string? Username { get; set; }
    public string? SynergyId { get; set; }
    /// <summary>
    /// Slot 1 belongs to the host, and later players take the next free number after the highest.
    /// </summary>
    public int Slot { get; set; }
    public string Status { get; set; } = "";
    public int? FinishPosition { get; set; }
    public double? FinishTime { get; set; }
    public bool IsReady { get; set; }
}

public class UploadGhostRequest
{
    public string SynergyId { get; set; } = "";
    public string Track { get; set; } = "";
    /// <summary>
    /// CompressedJson is Base64 text of gzip bytes, the form Decompress turns back into plain JSON.
    /// </summary>
    public string CompressedJson { get; set; } = "";
}

public class GhostDataResponse
{
    public string? RankedSynergyId { get; set; }
    public double TimeMs { get; set; }
    public string CompressedJson { get; set; } = "";
    public long UploadedAtUnix { get; set; }
}

public class SubmitRaceResultRequest
{
    public int SessionId { get; set; }
    public string SynergyId { get; set; } = "";
    public int FinishPosition { get; set; }
    public double FinishTime { get; set; }
    /// <summary>
    /// The fields mirror SubmitRaceResultAsync's parameters. A FinishPosition of 1 is the only win,
    /// and a null or empty CompressedGhostJson stores no ghost.
    /// </summary>
    public string? CompressedGhostJson { get; set; }
}

public class RaceResultResponse
{
    public int Id { get; set; }
    public int RaceSessionId { get; set; }
    public string? SynergyId { get; set; }
    public string? Username { get; set; }
    public int? FinishPosition { get; set; }
    public double? FinishTime { get; set; }
    public long SubmittedAt { get; set; }
}

public class RaceResultsResponse
{
    public List<RaceResultResponse> Results { get; set; } = [];
}

public class RatingResponse
{
    public string? SynergyId { get; set; }
    public string? Username { get; set; }
    public int Rating { get; set; }
    public int GamesPlayed { get; set; }
    public int GamesWon { get; set; }
    public long LastUpdated { get; set; }
}

/// <summary>
/// Has the same fields as RatingResponse, so leaderboard entries and single ratings share one
/// shape.
/// </summary>
public class LeaderboardEntryResponse : RatingResponse;

public class CompetitiveLeaderboardResponse
{
    public List<LeaderboardEntryResponse> Entries { get; set; } = [];
}

// Notifications API

public class MarkReadRequest
{
    /// <summary>
    /// Both fields are needed, because MarkNotificationReadAsync only updates the id among this
    /// SynergyId's own notifications.
    /// </summary>
    public string SynergyId { get; set; } = "";
    public int NotificationId { get; set; }
}

public class SendNotificationRequest
{
    public string RecipientSynergyId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Type { get; set; } = "";
}

// Friends, gifts and clubs API

public class FriendDto
{
    public string? SynergyId { get; set; }
    public string? Username { get; set; }
    public string? BumpuciId { get; set; }
    /// <summary>
    /// Starts as offline unless something sets another value.
    /// </summary>
    public string OnlineStatus { get; set; } = "offline";
    public int? BestRank { get; set; }
    public string? Relationship { get; set; }
    public string? Status { get; set; }
    public int? InvitationId { get; set; }
    public bool InGame { get; set; }
    public string? SpectatingSynergyId { get; set; }
}

public class FriendsListResponse
{
    public string Status { get; set; } = "";
    public List<FriendDto> Friends { get; set; } = [];
    public int TotalCount { get; set; }
    public int OnlineCount { get; set; }
}

public class UserSearchResponse
{
    public string Status { get; set; } = "";
    public List<FriendDto> Users { get; set; } = [];
    public int Count { get; set; }
}

public class PendingInvitationsResponse
{
    public string Status { get; set; } = "";
    public List<FriendDto> Invitations { get; set; } = [];
    public int TotalCount { get; set; }
    public int UnreadCount { get; set; }
}

public class SendGiftRequest
{
    public string? SenderSynergyId { get; set; }
    public string? RecipientSynergyId { get; set; }
    public string? GiftType { get; set; }
    public string? GiftData { get; set; }
    public string? Message { get; set; }
}

public class PendingGiftDto
{
    public int GiftId { get; set; }
    public string SenderSynergyId { get; set; } = "";
    public string SenderUsername { get; set; } = "";
    public string GiftType { get; set; } = "";
    public string? GiftData { get; set; }
    public string? Message { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class PendingGiftsResponse
{
    public string Status { get; set; } = "";
    public List<PendingGiftDto> Gifts { get; set; } = [];
    public int Count { get; set; }
}

public class ClaimGiftResponse
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Success { get; set; }
    public string? GiftType { get; set; }
    public string? GiftData { get; set; }
}

public class ClubInfo
{
    public int ClubId { get; set; }
    public string ClubName { get; set; } = "";
    public string? Description { get; set; }
    public int LeaderId { get; set; }
    public string LeaderName { get; set; } = "";
    public int MemberCount { get; set; }
    public int MaxMembers { get; set; }
    public int TrophyMedal { get; set; }
    public bool IsOpen { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ClubsListResponse
{
    public string Status { get; set; } = "";
    public List<ClubInfo> Clubs { get; set; } = [];
    public int Count { get; set; }
}

public class ClubMemberInfo
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string SynergyId { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime JoinedAt { get; set; }
    public int RecordsSet { get; set; }
    public int ContributionPoints { get; set; }
}

public class ClubMembersResponse
{
    public string Status { get; set; } = "";
    public List<ClubMemberInfo> Members { get; set; } = [];
    public int Count { get; set; }
}

// Leaderboards API

public class TimeTrialInfo
{
    public int TrialId { get; set; }
    public string TrialName { get; set; } = "";
    public int TrackId { get; set; }
    public string TrackName { get; set; } = "";
}

public class TimeTrialLeaderboardEntry
{
    public int Rank { get; set; }
    public string? SynergyId { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// Time is a string, so it travels already formatted.
    /// </summary>
    public string Time { get; set; } = "";
    public string? CarUsed { get; set; }
}

public class TimeTrialLeaderboardResponse
{
    /// <summary>
    /// TrialInfo starts as an empty object, so it is never null even when nothing sets it.
    /// </summary>
    public TimeTrialInfo TrialInfo { get; set; } = new();
    public List<TimeTrialLeaderboardEntry> Entries { get; set; } = [];
    /// <summary>
    /// Nullable, since a player may have no rank or time on the trial.
    /// </summary>
    public int? CurrentPlayerRank { get; set; }
    public string? PlayerBestTime { get; set; }
}
