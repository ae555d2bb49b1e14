using System.ComponentModel.DataAnnotations.Schema;

namespace RR3CommunityServer.Data;

/// <summary>
/// A game player: made by the device API, by a first Synergy request of the progression and
/// rewards API, or by registration.
/// </summary>
public class User
{
    public int Id { get; set; }

    /// <summary>
    /// The same key under the name the friends and leaderboard code reads; not a column, so
    /// queries filter on <see cref="Id"/>.
    /// </summary>
    [NotMapped]
    public int UserId => Id;

    public string? SynergyId { get; set; }
    public string? DeviceId { get; set; }
    public string? Username { get; set; }
    public string? SteamId { get; set; }
    public string? SteamHandle { get; set; }
    public string? EpicHandle { get; set; }
    public DateTime? LastLoginTime { get; set; }
    public DateTime DateTimeSpentPlaying { get; set; }
    public int MinutesPlayed { get; set; }
    public bool InRace { get; set; }
    public bool InChallenge { get; set; }
}
