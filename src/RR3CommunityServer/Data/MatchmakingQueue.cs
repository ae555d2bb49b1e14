/*
 * Entity classes for multiplayer data: queue entries, race sessions and their participants,
 * uploaded ghost laps and per-user competitive ratings. Each links to User through a UserId key
 * plus a navigation property. Participants link to sessions through SessionId, and a queue entry
 * may point at a session. Properties marked NotMapped exist only in memory and have no column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RR3CommunityServer.Data
{
    /// <summary>
    /// One player's request for a match; the nullable MatchedAt and SessionId allow an entry to
    /// exist before any session is assigned.
    /// </summary>
    public class MatchmakingQueue
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string CarClass { get; set; } = string.Empty; // "street", "sports", "super", "all"
        public string? Track { get; set; }
        public string GameMode { get; set; } = "circuit"; // "circuit", "sprint", "drift", "time_trial"
        public string Status { get; set; } = "queued"; // "queued", "matched", "cancelled"
        public DateTime QueuedAt { get; set; } = DateTime.UtcNow;
        public DateTime? MatchedAt { get; set; }
        public int? SessionId { get; set; }
        public int QueueId { get; set; }

        /// <summary>
        /// Having no column, Position is zero on every entry read from the database until code sets
        /// it.
        /// </summary>
        [NotMapped]
        public int Position { get; set; } // 1 for the longest-waiting entry of the queue
        
        /// <summary>
        /// Required navigations are initialized with null! to satisfy nullable analysis; they stay
        /// null until loaded or assigned.
        /// </summary>
        public User User { get; set; } = null!;
        public RaceSession? Session { get; set; }
    }
    
    public class RaceSession
    {
        public int Id { get; set; }
        public string SessionCode { get; set; } = string.Empty;
        public string Track { get; set; } = string.Empty;
        public string CarClass { get; set; } = string.Empty;
        public int HostUserId { get; set; }
        /// <summary>
        /// Defaults to eight seats; the entity itself stores the cap but does not enforce it.
        /// </summary>
        public int MaxPlayers { get; set; } = 8;
        public string Status { get; set; } = "waiting"; // "waiting", "in_progress", "finished"
        public bool IsPrivate { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public int? QueueId { get; set; }
        public DateTime? CountdownEndsAt { get; set; }
        
        public User Host { get; set; } = null!;
        /// <summary>
        /// Starts as an empty list, so participants can be added to a new session before it is
        /// saved.
        /// </summary>
        public ICollection<RaceParticipant> Participants { get; set; } = new List<RaceParticipant>();
    }
    
    public class RaceParticipant
    {
        public int Id { get; set; }
        public int SessionId { get; set; }
        public int UserId { get; set; }
        public string? CarId { get; set; }
        public bool IsReady { get; set; }
        public int? FinishPosition { get; set; }
        public double? RaceTime { get; set; }
        public int? RewardGold { get; set; }
        public int? RewardCash { get; set; }
        public int? RewardXP { get; set; }
        public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
        public int Slot { get; set; }
        public DateTime? SubmittedAt { get; set; }

        /// <summary>
        /// Submission takes priority: a ready player who has submitted reports finished, a ready
        /// player without a submission reports ready, and anyone else reports joined.
        /// </summary>
        [NotMapped]
        public string Status => SubmittedAt != null ? "finished" : IsReady ? "ready" : "joined";
        
        public RaceSession Session { get; set; } = null!;
        public User User { get; set; } = null!;
    }
    
    public class GhostData
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Track { get; set; } = string.Empty;
        public string CarId { get; set; } = string.Empty;
        public double RaceTime { get; set; }
        public string TelemetryData { get; set; } = string.Empty; // Plain JSON; sent and received as Base64 gzip
        public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
        public int Downloads { get; set; }
        
        public User User { get; set; } = null!;
    }
    
    public class CompetitiveRating
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// New players start at 1000 in bronze with no wins, losses or draws; LastMatchAt has no
        /// default and holds DateTime.MinValue until set.
        /// </summary>
        public int Rating { get; set; } = 1000; // Elo-style rating
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int Draws { get; set; }
        public string Division { get; set; } = "bronze"; // "bronze", "silver", "gold", "platinum", "diamond", "master"
        public int DivisionRank { get; set; }
        public DateTime LastMatchAt { get; set; }
        
        public User User { get; set; } = null!;
    }
}
