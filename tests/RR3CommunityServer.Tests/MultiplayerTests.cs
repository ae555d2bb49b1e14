/*
 * Tests for the multiplayer API under /synergy/multiplayer: queue matchmaking, sessions joined by
 * code or id, ready checks, race result submission, ratings and ghost replays. Each test uses a
 * random queue id or a GUID-based track so its data stays apart from other tests on the shared
 * server. Most calls pass the player's synergy id through the SynergyID header that the fixture's
 * Game client adds. Some endpoints also take the id in the query or body, and the server checks it
 * against that header. Ghost data is sent as base64-encoded gzip, which the two helpers here
 * produce and read back.
 */
using System.IO.Compression;
using System.Text;

namespace RR3CommunityServer.Tests;

[Collection("server")]
public class MultiplayerTests(ServerFixture server)
{
    private const string Api = "/synergy/multiplayer";

    /// <summary>
    /// Produces the base64 gzip text that the server expects in compressedJson fields.
    /// </summary>
    private static string Gzip(string json)
    {
        using var output = new MemoryStream();
        // The gzip stream must be disposed before output.ToArray is read, because disposal writes
        // the final block and trailer; without the inner block the bytes would be incomplete and
        // could not be decompressed.
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            gzip.Write(Encoding.UTF8.GetBytes(json));
        }
        return Convert.ToBase64String(output.ToArray());
    }

    /// <summary>
    /// Reverses Gzip: it decodes the base64, decompresses, and reads the result as text so it can
    /// be compared with the original JSON.
    /// </summary>
    private static string Gunzip(string base64)
    {
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        return new StreamReader(gzip).ReadToEnd();
    }

    [Fact]
    public async Task TwoPlayersInOneQueueAreMatchedIntoASession()
    {
        // A random queue id means players queued by other tests cannot be matched into this test's
        // session.
        var queueId = Random.Shared.Next(1000, 1_000_000);
        var first = await server.NewPlayerAsync();
        var second = await server.NewPlayerAsync();

        var waiting = await JsonAsync(await server.Game(first).PostAsJsonAsync($"{Api}/matchmaking/queue", new { queueId }));
        Assert.Equal("queued", waiting.GetProperty("status").GetString());
        // The first player alone in the queue waits at position 1.
        Assert.Equal(1, waiting.GetProperty("position").GetInt32());

        // The second player in the same queue is matched straight away, and the session id comes
        // back in that same response.
        var matched = await JsonAsync(await server.Game(second).PostAsJsonAsync($"{Api}/matchmaking/queue", new { queueId }));
        Assert.Equal("matched", matched.GetProperty("status").GetString());
        var sessionId = matched.GetProperty("sessionId").GetInt32();

        // The player who was waiting learns about the match by polling status, which must report
        // the same session.
        var status = await JsonAsync(await server.Game(first).GetAsync($"{Api}/matchmaking/status?synergyId={first}&queueId={queueId}"));
        Assert.Equal(sessionId, status.GetProperty("sessionId").GetInt32());
        var session = await JsonAsync(await server.Game(first).GetAsync($"{Api}/session/{sessionId}"));
        // Players are listed in queue order, so the first player comes before the second.
        Assert.Equal([first, second], session.GetProperty("players").EnumerateArray().Select(p => p.GetProperty("synergyId").GetString()));

        await server.Game(first).PostAsJsonAsync($"{Api}/race/submit", new { sessionId, synergyId = first, finishPosition = 1, finishTime = 60.0 });
        await server.Game(second).PostAsJsonAsync($"{Api}/race/submit", new { sessionId, synergyId = second, finishPosition = 2, finishTime = 62.0 });
        // After both results are in, the first player is no longer tied to the old match and is
        // queued again instead of being reported as matched.
        var again = await JsonAsync(await server.Game(first).PostAsJsonAsync($"{Api}/matchmaking/queue", new { queueId }));
        Assert.Equal("queued", again.GetProperty("status").GetString());
    }

    [Fact]
    public async Task LeavingTheQueueCancelsTheWaitAndUnknownPlayersAreRefused()
    {
        var queueId = Random.Shared.Next(1000, 1_000_000);
        var id = await server.NewPlayerAsync();
        var client = server.Game(id);
        await client.PostAsJsonAsync($"{Api}/matchmaking/queue", new { queueId });

        var left = await JsonAsync(await client.DeleteAsync($"{Api}/matchmaking/leave?synergyId={id}&queueId={queueId}"));
        Assert.Equal(1, left.GetProperty("id").GetInt32());
        var status = await JsonAsync(await client.GetAsync($"{Api}/matchmaking/status?synergyId={id}&queueId={queueId}"));
        Assert.Equal("Not in queue", status.GetProperty("status").GetString());

        // A SynergyID header for a player the server has never created is refused with 401 before
        // any queueing happens.
        var stranger = await server.Game("nobody-knows-me").PostAsJsonAsync($"{Api}/matchmaking/queue", new { queueId });
        Assert.Equal(HttpStatusCode.Unauthorized, stranger.StatusCode);
    }

    [Fact]
    public async Task PlayersJoinByCodeOrIdAndTheRaceStartsWhenAllAreReady()
    {
        var host = await server.NewPlayerAsync();
        var guest = await server.NewPlayerAsync();
        var third = await server.NewPlayerAsync();
        // Eight hex characters taken from a GUID give a join code that is unique to this run.
        var code = Guid.NewGuid().ToString("N")[..8];

        var created = await JsonAsync(await server.Game(host).PostAsJsonAsync($"{Api}/session/create", new { track = "spa", maxPlayers = 3, joinCode = code }));
        var sessionId = created.GetProperty("id").GetInt32();
        // Slots start at 1, and the creator of the session always takes slot 1.
        Assert.Equal(1, created.GetProperty("players")[0].GetProperty("slot").GetInt32());

        // Joining by join code must work without the session id.
        var byCode = await JsonAsync(await server.Game(guest).PostAsync($"{Api}/session/join?synergyId={guest}&joinCode={code}", null));
        Assert.Equal(2, byCode.GetProperty("currentPlayerCount").GetInt32());
        var byId = await JsonAsync(await server.Game(third).PostAsync($"{Api}/session/join?synergyId={third}&sessionId={sessionId}", null));
        // The third player to join takes slot 3, which is index 2 of the players array.
        Assert.Equal(3, byId.GetProperty("players")[2].GetProperty("slot").GetInt32());
        // A join with neither joinCode nor sessionId cannot identify a session and gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Game(third).PostAsync($"{Api}/session/join?synergyId={third}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Game(host).GetAsync($"{Api}/session/{int.MaxValue}")).StatusCode);

        // Only two of the three players mark themselves ready here, so the session must stay
        // waiting.
        foreach (var id in new[] { host, guest })
        {
            await server.Game(id).PostAsync($"{Api}/session/{sessionId}/ready?synergyId={id}", null);
        }
        var waiting = await JsonAsync(await server.Game(host).GetAsync($"{Api}/session/{sessionId}"));
        Assert.Equal("waiting", waiting.GetProperty("status").GetString());

        await server.Game(third).PostAsync($"{Api}/session/{sessionId}/ready?synergyId={third}", null);
        var started = await JsonAsync(await server.Game(host).GetAsync($"{Api}/session/{sessionId}"));
        // When the last player is ready the session switches to in_progress and gets a positive
        // countdown end time.
        Assert.Equal("in_progress", started.GetProperty("status").GetString());
        Assert.True(started.GetProperty("countdownEndsAt").GetInt64() > 0);
    }

    [Fact]
    public async Task UploadedGhostComesBackByPlayerAndByRank()
    {
        var id = await server.NewPlayerAsync();
        var track = $"track-{Guid.NewGuid():N}";
        // The ghost is compared as exact text after the round trip, so the server must return the
        // same decompressed content it was given.
        const string ghost = "{\"frames\":[[0,1.5],[1,2.5]]}";

        var upload = await server.Game(id).PostAsJsonAsync($"{Api}/ghost/upload", new { synergyId = id, track, compressedJson = Gzip(ghost) });
        upload.EnsureSuccessStatusCode();

        // Ghosts can be fetched by player, through synergyId, or by position on the track, through
        // rank.
        var byPlayer = await JsonAsync(await server.Game().GetAsync($"{Api}/ghost/download?track={track}&synergyId={id}"));
        Assert.Equal(ghost, Gunzip(byPlayer.GetProperty("compressedJson").GetString()!));
        var byRank = await JsonAsync(await server.Game().GetAsync($"{Api}/ghost/download?track={track}&rank=1"));
        Assert.Equal(id, byRank.GetProperty("rankedSynergyId").GetString());
        // Asking for a rank that has no ghost returns a normal response with an empty
        // compressedJson rather than an error status.
        var missing = await JsonAsync(await server.Game().GetAsync($"{Api}/ghost/download?track={track}&rank=2"));
        Assert.Equal("", missing.GetProperty("compressedJson").GetString());
    }

    [Fact]
    public async Task SubmittedResultsFinishTheRaceAndMoveRatings()
    {
        var winner = await server.NewPlayerAsync();
        var loser = await server.NewPlayerAsync();
        var track = $"track-{Guid.NewGuid():N}";
        var sessionId = (await JsonAsync(await server.Game(winner).PostAsJsonAsync($"{Api}/session/create", new { track, maxPlayers = 2 }))).GetProperty("id").GetInt32();
        await server.Game(loser).PostAsync($"{Api}/session/join?synergyId={loser}&sessionId={sessionId}", null);
        // The loser's header does not match the winner's id in the body, so the server refuses the
        // submission with 401 instead of recording a result for the other player.
        var forged = await server.Game(loser).PostAsJsonAsync($"{Api}/race/submit", new { sessionId, synergyId = winner, finishPosition = 2, finishTime = 99.0 });
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);

        await server.Game(winner).PostAsJsonAsync($"{Api}/race/submit",
            new { sessionId, synergyId = winner, finishPosition = 1, finishTime = 61.5, compressedGhostJson = Gzip("{\"lap\":1}") });
        // One submission out of two is not enough to finish the race; the session stays waiting.
        Assert.Equal("waiting", (await JsonAsync(await server.Game(winner).GetAsync($"{Api}/session/{sessionId}"))).GetProperty("status").GetString());
        await server.Game(loser).PostAsJsonAsync($"{Api}/race/submit", new { sessionId, synergyId = loser, finishPosition = 2, finishTime = 63.0 });

        var results = await JsonAsync(await server.Game(loser).GetAsync($"{Api}/race/{sessionId}/results"));
        // Results are ordered by finishing position.
        Assert.Equal([winner, loser], results.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("synergyId").GetString()));
        Assert.Equal("finished", (await JsonAsync(await server.Game(winner).GetAsync($"{Api}/session/{sessionId}"))).GetProperty("status").GetString());

        var won = await JsonAsync(await server.Game(winner).GetAsync($"{Api}/ranked/rating?synergyId={winner}"));
        // These exact expected values depend on both the rating formula and the starting rating,
        // so a change to either breaks the check.
        Assert.Equal(1016, won.GetProperty("rating").GetInt32());
        Assert.Equal(1, won.GetProperty("gamesWon").GetInt32());
        var lost = await JsonAsync(await server.Game(loser).GetAsync($"{Api}/ranked/rating?synergyId={loser}"));
        Assert.True(lost.GetProperty("rating").GetInt32() < 1000);
        Assert.Equal(1, lost.GetProperty("gamesPlayed").GetInt32());

        var board = await JsonAsync(await server.Game().GetAsync($"{Api}/ranked/leaderboard"));
        var order = board.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("synergyId").GetString()).ToList();
        // The ranked leaderboard is ordered by rating, so the winner has to appear before the
        // loser.
        Assert.True(order.IndexOf(winner) < order.IndexOf(loser));
        // The ghost sent with the winning race submission becomes the track's rank-1 ghost, with
        // no separate upload call.
        var ghost = await JsonAsync(await server.Game().GetAsync($"{Api}/ghost/download?track={track}&rank=1"));
        Assert.Equal("{\"lap\":1}", Gunzip(ghost.GetProperty("compressedJson").GetString()!));
    }
}
