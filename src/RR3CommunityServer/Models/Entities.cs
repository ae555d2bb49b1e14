/*
 * Entity classes for the server's database, mapped by Entity Framework Core through naming
 * conventions and a few data annotations. Most are flat rows that refer to users through plain
 * integer ids, and only Invitation, Gift and ClubMember carry User navigation properties. Property
 * initialisers such as DateTime.UtcNow run when an object is constructed. They stamp new rows, and
 * stored values replace them when rows are loaded. Session validity is computed in memory and
 * never stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using RR3CommunityServer.Data;

namespace RR3CommunityServer.Models;

public class UserStats
{
    /// <summary>
    /// Id is the key by convention. UserId is a plain int with no navigation, so nothing in this
    /// class ties it to a user row.
    /// </summary>
    public int Id { get; set; }
    public int UserId { get; set; }
    public int Coins { get; set; }
    public int RaceCash { get; set; }
    public int Gold { get; set; }
}

/// <summary>
/// A Synergy session, kept by the request step for a user named in the SynergyID header.
/// Times are UTC.
/// </summary>
public class Session
{
    /// <summary>
    /// SessionId is the key by the class-name-plus-Id convention. The request step in Program sets
    /// Expires to one day after Created.
    /// </summary>
    public int SessionId { get; set; }
    public int UserId { get; set; }
    public DateTime Created { get; set; }
    public DateTime Expires { get; set; }

    /// <summary>
    /// [NotMapped] keeps IsValid out of the table. It is evaluated against the clock on every read,
    /// so a session turns invalid as soon as Expires passes, with no write needed. A session
    /// stamped with Expires one day ahead reads true for 24 hours and false after that.
    /// </summary>
    [NotMapped]
    public bool IsValid => Expires > DateTime.UtcNow;
}

public class Purchase
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string ItemType { get; set; } = "";
    public string? SteamTransactionId { get; set; }
    /// <summary>
    /// Price is decimal, so a total such as 1.99 × 3 + 4.99 × 1 comes out as exactly 10.96, with no
    /// binary rounding.
    /// </summary>
    public decimal Price { get; set; }
    public int Quantity { get; set; }
    public DateTime PurchaseTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Which server a device uses, one row per device id.
/// </summary>
public class UserSettings
{
    public int Id { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// The settings API accepts the modes "server", "custom" and "offline". A "custom" mode needs a
    /// ServerUrl, and in the other modes ServerUrl may be null.
    /// </summary>
    public string Mode { get; set; } = "";
    public string? ServerUrl { get; set; }
    public bool IsValidated { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A device linked to an account.
/// </summary>
public class DeviceAccount
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string DeviceId { get; set; } = "";
}

/// <summary>
/// One claim of the daily reward; <see cref="GoldAmount"/> is the GoldReward column.
/// </summary>
public class DailyReward
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public DateTime ClaimDate { get; set; }
    public int ExperienceReward { get; set; }
    public int GoldAmount { get; set; }
    public int StreakCount { get; set; }
    public DateTime ClaimedAt { get; set; }
}

/// <summary>
/// A time trial; TargetTime is stored as seconds.
/// </summary>
public class TimeTrial
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string TrackName { get; set; } = "";
    public string CarName { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public TimeSpan TargetTime { get; set; }
    public int GoldReward { get; set; }
    public int CashReward { get; set; }
    public int SynergyReward { get; set; }
    public int ExperienceReward { get; set; }
    public string TopScorer { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A player's latest time on a trial (table TimeTrialResults).
/// </summary>
public class TimeTrialResult
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int TrialId { get; set; }
    /// <summary>
    /// CompletionTime is a double, unlike TimeTrial.TargetTime, which is a TimeSpan.
    /// </summary>
    public double CompletionTime { get; set; }
    public bool IsPersonalBest { get; set; }
    public string CarUsed { get; set; } = "";
    public DateTime? RewardedAt { get; set; }
}

public class PlayerProfile
{
    /// <summary>
    /// UserId is both the key and the user reference. DatabaseGeneratedOption.None means the
    /// database does not generate it, so callers must set it before inserting, and a second profile
    /// for the same user collides on the key.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int UserId { get; set; }
    public string PlayerName { get; set; } = "";
    public int Level { get; set; }
    public int Experience { get; set; }
    public int Cash { get; set; }
    public int Gold { get; set; }
    public string? ClanName { get; set; }
    public string? ClanTag { get; set; }
    public DateTime? LastLogin { get; set; }
    public DateTime? LastSave { get; set; }
}

/// <summary>
/// A friend request; an accepted one is the friendship.
/// </summary>
public class Invitation
{
    public int InvitationId { get; set; }
    public int FromUserId { get; set; }
    public int ToUserId { get; set; }
    public User? FromUser { get; set; }
    public User? ToUser { get; set; }
    public string Status { get; set; } = "pending";
    public string? Message { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class Gift
{
    public int GiftId { get; set; }
    public int SenderUserId { get; set; }
    public int RecipientUserId { get; set; }

    /// <summary>
    /// [ForeignKey] names SenderUserId as the key behind Sender. RecipientUserId has no navigation
    /// and is only a column.
    /// </summary>
    [ForeignKey(nameof(SenderUserId))]
    public User? Sender { get; set; }

    public string GiftType { get; set; } = "";
    public string? GiftData { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// [ConcurrencyCheck] makes EF Core put the loaded IsClaimed value into the UPDATE's WHERE
    /// clause. If another claim has already set it to true, the update matches no row and
    /// SaveChanges throws DbUpdateConcurrencyException, so two racing claims cannot both save
    /// through this check.
    /// </summary>
    [ConcurrencyCheck]
    public bool IsClaimed { get; set; }
    /// <summary>
    /// Unlike most entities here, CreatedAt has no initialiser, so it stays DateTime.MinValue
    /// unless the creator sets it.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? ClaimedAt { get; set; }
}

public class Club
{
    public int ClubId { get; set; }
    public string ClubName { get; set; } = "";
    public string? Description { get; set; }
    public int LeaderId { get; set; }
    /// <summary>
    /// MaxMembers caps membership, and the clubs test expects a club with MaxMembers 1 to refuse a
    /// second joiner. IsOpen decides whether a join is immediate or is held as an application.
    /// </summary>
    public int MaxMembers { get; set; }
    public int TrophyMedal { get; set; }
    public int RecordsSetInClub { get; set; }
    public bool IsPublic { get; set; }
    public bool IsOpen { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class ClubMember
{
    public int Id { get; set; }
    public int ClubId { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public string Role { get; set; } = "member";
    public string MemberStatus { get; set; } = "pending";
    /// <summary>
    /// JoinedAt has no default and is DateTime.MinValue until it is set.
    /// </summary>
    public DateTime JoinedAt { get; set; }
    public int RecordsSet { get; set; }
    public int ContributionPoints { get; set; }
}

/// <summary>
/// A player's standing time on a trial, ranked by Time (hh:mm:ss.fff) among the trial's records.
/// </summary>
public class Record
{
    public int RecordId { get; set; }
    public int TrialId { get; set; }
    public int UserId { get; set; }
    public int Rank { get; set; }
    public string Time { get; set; } = "";
    public string? CarUsed { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class CareerTrial
{
    /// <summary>
    /// [Key] is needed because TrialId matches neither the Id nor the CareerTrialId naming
    /// convention.
    /// </summary>
    [Key]
    public int TrialId { get; set; }
    public string SeriesName { get; set; } = "";
    public string EventName { get; set; } = "";
}

public class UserNotification
{
    public int Id { get; set; }
    /// <summary>
    /// Sender and recipient are synergy id strings, not user ids. SenderSynergyId is nullable, so a
    /// notification can exist with no sending player.
    /// </summary>
    public string? SenderSynergyId { get; set; }
    public string RecipientSynergyId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Type { get; set; } = "";
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class CatalogCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string IconUrl { get; set; } = "";
}

/// <summary>
/// A shop item; Type and Name are its folder and id on the content download route.
/// </summary>
public class CatalogItem
{
    public int Id { get; set; }
    /// <summary>
    /// CategoryId refers to CatalogCategory.Id by value only. With no navigation, EF Core adds no
    /// foreign key for it.
    /// </summary>
    public int CategoryId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public int Price { get; set; }
}
