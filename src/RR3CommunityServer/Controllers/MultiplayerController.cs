/*
 * Serves the multiplayer HTTP endpoints under synergy/multiplayer: a matchmaking queue, race
 * sessions with ready-marking, ghost telemetry upload and download, race result submission and
 * listing, and competitive ratings with a leaderboard. Every action takes the per-request
 * ICommunityServerDatabase from HttpContext.Items and answers a bare 500 when it is absent. All
 * actions except ghost download and the leaderboard also take the User from HttpContext.Items and
 * answer 401 with a SynergyErrorResponse when it is absent. The database methods do the work; the
 * actions check identity, pick the call and flatten entities into response DTOs with DateTime
 * values turned into Unix seconds. Ghost telemetry is kept as plain JSON text and travels as
 * Base64 gzip.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Models;
using RR3CommunityServer.Data;
using System.IO.Compression;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("synergy/multiplayer")]
public class MultiplayerController : ControllerBase
{
    [HttpPost("matchmaking/queue")]
    public async Task<ActionResult<MatchmakingStatusResponse>> JoinMatchmakingQueue([FromBody] JoinMatchmakingRequest request)
    {
        // Any authenticated user may queue, and the entry is always keyed on the caller's own
        // SynergyId; the body only supplies the queue id.
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // Default ranked queue id is 2 for competitive mode
        var queueId = request.QueueId == 0 ? 2 : request.QueueId;

        // Position, Status and SessionId come straight from the returned entry; the action adds
        // nothing but the time conversion.
        var entry = await db.JoinMatchmakingQueueAsync(user.SynergyId, queueId);

        // Casting QueuedAt to DateTimeOffset follows its DateTime Kind: a Utc value converts with
        // no offset, while Local or Unspecified values take the server's local offset before the
        // Unix seconds are taken.
        return Ok(new MatchmakingStatusResponse
        {
            QueueId = entry.QueueId,
            Status = entry.Status,
            Position = entry.Position,
            JoinedAtUnix = ((DateTimeOffset)entry.QueuedAt).ToUnixTimeSeconds(),
            SessionId = entry.SessionId
        });
    }

    [HttpGet("matchmaking/status")]
    public async Task<ActionResult<MatchmakingStatusResponse>> GetMatchmakingStatus([FromQuery] string synergyId, [FromQuery] int queueId)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        // Here the caller must also name themselves: a synergyId query value that differs from the
        // authenticated user's gives 401, so one player cannot poll another's queue entry.
        if (user == null || user.SynergyId != synergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        var entry = await db.GetMatchmakingStatusAsync(synergyId, queueId);
        // Not being queued is not an error: the reply is 200 with Status "Not in queue" and
        // QueueId, Position and JoinedAtUnix left at their defaults.
        if (entry == null)
            return Ok(new MatchmakingStatusResponse { Status = "Not in queue" });

        return Ok(new MatchmakingStatusResponse
        {
            QueueId = entry.QueueId,
            Status = entry.Status,
            Position = entry.Position,
            JoinedAtUnix = ((DateTimeOffset)entry.QueuedAt).ToUnixTimeSeconds(),
            SessionId = entry.SessionId
        });
    }

    [HttpDelete("matchmaking/leave")]
    public async Task<ActionResult<SimpleResponse>> LeaveMatchmakingQueue([FromQuery] string synergyId, [FromQuery] int queueId)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null || user.SynergyId != synergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // Outcome is carried in the body, not the status code: Id is 1 when
        // LeaveMatchmakingQueueAsync returns true and 0 otherwise, with 200 either way.
        var success = await db.LeaveMatchmakingQueueAsync(synergyId, queueId);
        return Ok(new SimpleResponse { Id = success ? 1 : 0 });
    }

    [HttpPost("session/create")]
    public async Task<ActionResult<RaceSessionResponse>> CreateRaceSession([FromBody] CreateRaceSessionRequest request)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // The creator is always the authenticated user; Track, MaxPlayers and JoinCode are passed
        // through as sent.
        var session = await db.CreateRaceSessionAsync(
            user.SynergyId,
            request.Track,
            request.MaxPlayers,
            request.JoinCode);

        // CurrentPlayerCount is simply Participants.Count, and each player entry reads p.User, so
        // the returned session must carry its participants with their User loaded. CountdownEndsAt
        // stays null until a countdown time is set.
        return Ok(new RaceSessionResponse
        {
            Id = session.Id,
            Track = session.Track,
            Status = session.Status,
            MaxPlayers = session.MaxPlayers,
            CurrentPlayerCount = session.Participants.Count,
            QueueId = session.QueueId,
            CountdownEndsAt = session.CountdownEndsAt.HasValue ? ((DateTimeOffset)session.CountdownEndsAt.Value).ToUnixTimeSeconds() : null,
            Players = session.Participants.Select(p => new RacePlayerResponse
            {
                UserId = p.UserId,
                Username = p.User.Username,
                SynergyId = p.User.SynergyId,
                Slot = p.Slot,
                Status = p.Status,
                FinishPosition = p.FinishPosition,
                FinishTime = p.RaceTime,
                IsReady = p.IsReady
            }).ToList()
        });
    }

    [HttpPost("session/join")]
    public async Task<ActionResult<RaceSessionResponse>> JoinRaceSession([FromQuery] string synergyId, [FromQuery] int? sessionId = null, [FromQuery] string? joinCode = null)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null || user.SynergyId != synergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        RaceParticipant player;
        RaceSession? session;

        // sessionId takes precedence: when both sessionId and joinCode are given, the code is
        // ignored.
        if (sessionId != null)
        {
            player = await db.JoinRaceSessionAsync(sessionId.Value, user.SynergyId);
        }
        else if (!string.IsNullOrEmpty(joinCode))
        {
            (player, session) = await db.JoinRaceSessionByCodeAsync(joinCode, user.SynergyId);
        }
        else
        {
            return BadRequest(new SynergyErrorResponse("542", "Must provide either sessionId or joinCode"));
        }

        // Both join paths reload the session by the participant's SessionId, so the response shows
        // the roster after this join and the session from the join-code call is replaced.
        session = await db.GetRaceSessionAsync(player.SessionId);

        return Ok(new RaceSessionResponse
        {
            Id = session.Id,
            Track = session.Track,
            Status = session.Status,
            MaxPlayers = session.MaxPlayers,
            CurrentPlayerCount = session.Participants.Count,
            QueueId = session.QueueId,
            CountdownEndsAt = session.CountdownEndsAt.HasValue ? ((DateTimeOffset)session.CountdownEndsAt.Value).ToUnixTimeSeconds() : null,
            Players = session.Participants.Select(p => new RacePlayerResponse
            {
                UserId = p.UserId,
                Username = p.User.Username,
                SynergyId = p.User.SynergyId,
                Slot = p.Slot,
                Status = p.Status,
                FinishPosition = p.FinishPosition,
                FinishTime = p.RaceTime,
                IsReady = p.IsReady
            }).ToList()
        });
    }

    [HttpGet("session/{sessionId}")]
    public async Task<ActionResult<RaceSessionResponse>> GetRaceSession(int sessionId)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // Reading a session needs only authentication, not membership, so any signed-in user can
        // fetch any session id; an unknown id gives 404.
        var session = await db.GetRaceSessionAsync(sessionId);
        if (session == null)
            return NotFound(new SynergyErrorResponse("540", "Session Not Found"));

        return Ok(new RaceSessionResponse
        {
            Id = session.Id,
            Track = session.Track,
            Status = session.Status,
            MaxPlayers = session.MaxPlayers,
            CurrentPlayerCount = session.Participants.Count,
            QueueId = session.QueueId,
            CountdownEndsAt = session.CountdownEndsAt.HasValue ? ((DateTimeOffset)session.CountdownEndsAt.Value).ToUnixTimeSeconds() : null,
            Players = session.Participants.Select(p => new RacePlayerResponse
            {
                UserId = p.UserId,
                Username = p.User.Username,
                SynergyId = p.User.SynergyId,
                Slot = p.Slot,
                Status = p.Status,
                FinishPosition = p.FinishPosition,
                FinishTime = p.RaceTime,
                IsReady = p.IsReady
            }).ToList()
        });
    }

    [HttpPost("session/{sessionId}/ready")]
    public async Task<ActionResult<SimpleResponse>> MarkReady(int sessionId, [FromQuery] string synergyId)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null || user.SynergyId != synergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // Same convention as leaving the queue: Id 1 when MarkReadyAsync returns true, else 0,
        // always with 200.
        var success = await db.MarkReadyAsync(sessionId, synergyId);
        return Ok(new SimpleResponse { Id = success ? 1 : 0 });
    }

    [HttpPost("ghost/upload")]
    public async Task<ActionResult<SimpleResponse>> UploadGhostData([FromBody] UploadGhostRequest request)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        // An empty or missing SynergyId in the body is rejected before the identity comparison, so
        // a stored ghost is always tied to the caller.
        if (user == null || string.IsNullOrEmpty(request.SynergyId) || user.SynergyId != request.SynergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // Decompress from Base64 Gzip to plain JSON for storage
        string jsonString = CommunityServerDatabase.Decompress(request.CompressedJson);

        // Only the decompressed JSON text reaches the database, together with the caller's
        // SynergyId and the track.
        await db.UploadGhostDataAsync(request.SynergyId, request.Track, jsonString);

        return Ok(new SimpleResponse { Id = 1 });
    }

    [HttpGet("ghost/download")]
    public async Task<ActionResult<GhostDataResponse>> DownloadGhostData(
        [FromQuery] string track, 
        [FromQuery] string? synergyId = null, 
        [FromQuery] int? rank = null)
    {
        // This action reads only the database, not the user, and filters by track with optional
        // synergyId and rank, both passed on as given, including null.
        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        var rawGhost = await db.GetGhostDataAsync(track, synergyId, rank);
        // A missing ghost still returns 200, with CompressedJson empty and the other fields at
        // their defaults.
        if (rawGhost == null)
            return Ok(new GhostDataResponse { CompressedJson = "" });

        // Compress plain JSON to Base64 Gzip for transfer
        string compressedBase64;
        using (var outputStream = new MemoryStream())
        {
            // The inner using block must end before ToArray: disposing the StreamWriter and
            // GZipStream flushes buffered text and writes the gzip trailer, without which the
            // bytes would be cut short. The GZipStream also closes outputStream, and
            // MemoryStream.ToArray still works on a closed stream.
            using (var compressor = new GZipStream(outputStream, CompressionMode.Compress))
            using (var writer = new StreamWriter(compressor))
            {
                // A StreamWriter built without an encoding writes UTF-8 with no byte-order mark.
                await writer.WriteAsync(rawGhost.TelemetryData);
            }
            byte[] gzipData = outputStream.ToArray();
            compressedBase64 = Convert.ToBase64String(gzipData);
        }

        return Ok(new GhostDataResponse
        {
            RankedSynergyId = rawGhost.User.SynergyId,
            TimeMs = rawGhost.RaceTime,
            CompressedJson = compressedBase64,
            UploadedAtUnix = ((DateTimeOffset)rawGhost.UploadedAt).ToUnixTimeSeconds()
        });
    }

    [HttpPost("race/submit")]
    public async Task<ActionResult<RaceResultResponse>> SubmitRaceResult([FromBody] SubmitRaceResultRequest request)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null || user.SynergyId != request.SynergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // The ghost JSON is handed to SubmitRaceResultAsync still in its compressed form; unlike
        // the ghost upload action, this one does not call Decompress.
        var result = await db.SubmitRaceResultAsync(
            request.SessionId,
            request.SynergyId,
            request.FinishPosition,
            request.FinishTime,
            request.CompressedGhostJson);

        // FinishTime is filled from the stored RaceTime and RaceSessionId from SessionId.
        return Ok(new RaceResultResponse
        {
            Id = result.Id,
            RaceSessionId = result.SessionId,
            SynergyId = result.User.SynergyId,
            Username = result.User.Username,
            FinishPosition = result.FinishPosition,
            FinishTime = result.RaceTime,
            SubmittedAt = ((DateTimeOffset)result.SubmittedAt).ToUnixTimeSeconds()
        });
    }

    [HttpGet("race/{sessionId}/results")]
    public async Task<ActionResult<RaceResultsResponse>> GetRaceResults(int sessionId)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // Any authenticated user may read any session's results; the list keeps whatever order
        // GetRaceResultsAsync returns.
        var results = await db.GetRaceResultsAsync(sessionId);
        return Ok(new RaceResultsResponse
        {
            Results = results.Select(r => new RaceResultResponse
            {
                Id = r.Id,
                RaceSessionId = r.SessionId,
                SynergyId = r.User.SynergyId,
                Username = r.User.Username,
                FinishPosition = r.FinishPosition,
                FinishTime = r.RaceTime,
                SubmittedAt = ((DateTimeOffset)r.SubmittedAt).ToUnixTimeSeconds()
            }).ToList()
        });
    }

    [HttpGet("ranked/rating")]
    public async Task<ActionResult<RatingResponse>> GetCompetitiveRating([FromQuery] string synergyId)
    {
        var user = HttpContext.Items["SynergyUser"] as User;
        if (user == null || user.SynergyId != synergyId)
            return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        var rating = await db.GetRatingAsync(synergyId);
        // GamesPlayed counts draws as well: 5 wins, 3 losses and 2 draws give GamesPlayed 10 and
        // GamesWon 5. LastUpdated is taken from LastMatchAt.
        return Ok(new RatingResponse
        {
            SynergyId = rating.User.SynergyId,
            Username = rating.User.Username,
            Rating = rating.Rating,
            GamesPlayed = rating.Wins + rating.Losses + rating.Draws,
            GamesWon = rating.Wins,
            LastUpdated = ((DateTimeOffset)rating.LastMatchAt).ToUnixTimeSeconds()
        });
    }

    [HttpGet("ranked/leaderboard")]
    public async Task<ActionResult<CompetitiveLeaderboardResponse>> GetCompetitiveLeaderboard([FromQuery] int limit = 100)
    {
        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        // limit defaults to 100 when the query omits it and is passed on without clamping, so zero
        // or negative values reach the database as given.
        var leaderboard = await db.GetRatedLeaderboardAsync(limit);
        return Ok(new CompetitiveLeaderboardResponse
        {
            Entries = leaderboard.Select(e => new LeaderboardEntryResponse
            {
                SynergyId = e.User.SynergyId,
                Username = e.User.Username,
                Rating = e.Rating,
                GamesPlayed = e.Wins + e.Losses + e.Draws,
                GamesWon = e.Wins,
                LastUpdated = ((DateTimeOffset)e.LastMatchAt).ToUnixTimeSeconds()
            }).ToList()
        });
    }
}
