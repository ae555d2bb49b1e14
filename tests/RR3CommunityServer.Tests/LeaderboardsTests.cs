/*
 * Tests for the leaderboard endpoints under /synergy/leaderboards. The tests seed data in two
 * ways: time-trial submissions go through the rewards endpoint, and career entries go straight
 * into the database. They then read back the trial board, a player's rank, a player's records,
 * head-to-head comparisons, the global top 100 and career boards. The last test shows that
 * deleting an entry needs the admin key and that the remaining entries are re-ranked.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class LeaderboardsTests(ServerFixture server)
{
    private const string Api = "/synergy/leaderboards";

    /// <summary>
    /// Creates a new trial in the database with a unique GUID-based name, so each test ranks only
    /// its own submissions even though every test class shares one server.
    /// </summary>
    private static async Task<int> NewTrialAsync()
    {
        await using var db = Database();
        var trial = new TimeTrial { Name = $"Board {Guid.NewGuid():N}", TrackName = "Spa", TargetTime = TimeSpan.FromSeconds(90) };
        db.TimeTrials.Add(trial);
        await db.SaveChangesAsync();
        return trial.Id;
    }

    /// <summary>
    /// Goes through the same public submit endpoint the game uses, so the records being tested are
    /// produced by the server's own ranking code.
    /// </summary>
    private async Task SubmitAsync(int trialId, string synergyId, double seconds) =>
        (await server.Game().PostAsJsonAsync($"/synergy/rewards/timetrials/{trialId}/submit", new { synergyId, timeSeconds = seconds, carName = "GT3" })).EnsureSuccessStatusCode();

    [Fact]
    public async Task SubmittedTimesAreRankedRecordsOfTheTrial()
    {
        var trialId = await NewTrialAsync();
        var slow = await server.NewPlayerAsync();
        var fast = await server.NewPlayerAsync();
        await SubmitAsync(trialId, slow, 125.5);
        await SubmitAsync(trialId, fast, 61.25);

        // Without a synergyId query the board holds only the ordered entries; the faster time must
        // come first even though it was submitted second.
        var board = await JsonAsync(await server.Game().GetAsync($"{Api}/timetrials/{trialId}"));
        var entries = board.GetProperty("entries");
        Assert.Equal(fast, entries[0].GetProperty("synergyId").GetString());
        // Times are formatted as hours, minutes, seconds and milliseconds, so 61.25 seconds
        // appears as 00:01:01.250.
        Assert.Equal("00:01:01.250", entries[0].GetProperty("time").GetString());
        Assert.Equal(2, entries[1].GetProperty("rank").GetInt32());
        // Adding synergyId makes the response report that player's own position, here 2 because
        // the slow player's 125.5 s is behind 61.25 s.
        var rank = await JsonAsync(await server.Game().GetAsync($"{Api}/timetrials/{trialId}?synergyId={slow}"));
        Assert.Equal(2, rank.GetProperty("playerRank").GetInt32());

        var records = await JsonAsync(await server.Game().GetAsync($"{Api}/player/{fast}/records"));
        Assert.Equal("GT3", records.GetProperty("records")[0].GetProperty("carUsed").GetString());
        // In the comparison, player1 is the first path segment (slow) and player2 is the second
        // (fast), so the fast player's win counts toward player2Wins.
        var compare = await JsonAsync(await server.Game().GetAsync($"{Api}/compare/{slow}/{fast}"));
        Assert.Equal(fast, compare.GetProperty("comparisons")[0].GetProperty("winner").GetString());
        Assert.Equal(1, compare.GetProperty("player2Wins").GetInt32());
        // A trial id that cannot exist must give 404 rather than an empty board.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Game().GetAsync($"{Api}/timetrials/{int.MaxValue}")).StatusCode);
    }

    [Fact]
    public async Task GlobalTopCountsRecordsOrWinsOnly()
    {
        var trialId = await NewTrialAsync();
        var id = await server.NewPlayerAsync();
        // A single submission must be enough for the player to appear under both metrics, so the
        // top-100 lists include players with only one record or win.
        await SubmitAsync(trialId, id, 1);

        foreach (var metric in new[] { "records", "wins" })
        {
            var top = await JsonAsync(await server.Game().GetAsync($"{Api}/global/top100?metric={metric}"));
            // Entries are matched on username, and the player's username is expected to equal
            // their synergy id.
            Assert.Contains(top.GetProperty("entries").EnumerateArray(), e => e.GetProperty("username").GetString() == id);
        }
        // Only the listed metric names are accepted; any other value gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Game().GetAsync($"{Api}/global/top100?metric=laps")).StatusCode);
    }

    [Fact]
    public async Task CareerBoardListsTheEventsRecords()
    {
        var id = await server.NewPlayerAsync();
        var series = $"series{Guid.NewGuid():N}";
        await using (var db = Database())
        {
            // The trial id is drawn from a high random range so it cannot clash with time-trial
            // ids or other career trials in the shared database; the record links to the career
            // trial only through this id.
            var career = new CareerTrial { TrialId = Random.Shared.Next(1_000_000, int.MaxValue), SeriesName = series, EventName = "Sprint" };
            db.CareerTrials.Add(career);
            db.Records.Add(new Models.Record { TrialId = career.TrialId, UserId = (await db.Users.SingleAsync(u => u.SynergyId == id)).Id, Rank = 1, Time = "00:00:59.000" });
            await db.SaveChangesAsync();
        }

        // Career boards are looked up by series and event name, and passing synergyId adds that
        // player's best time.
        var board = await JsonAsync(await server.Game().GetAsync($"{Api}/career/{series}/Sprint?synergyId={id}"));
        Assert.Equal(id, board.GetProperty("entries")[0].GetProperty("synergyId").GetString());
        Assert.Equal("00:00:59.000", board.GetProperty("playerBestTime").GetString());
        // An event name with no career trial gives an empty entries list, not an error.
        var none = await JsonAsync(await server.Game().GetAsync($"{Api}/career/{series}/Other"));
        Assert.Empty(none.GetProperty("entries").EnumerateArray());
    }

    [Fact]
    public async Task DeletingAnEntryNeedsTheAdminKeyAndReranksTheRest()
    {
        var trialId = await NewTrialAsync();
        var first = await server.NewPlayerAsync();
        var second = await server.NewPlayerAsync();
        await SubmitAsync(trialId, first, 60);
        await SubmitAsync(trialId, second, 70);
        int recordId;
        await using (var db = Database())
        {
            // The faster submission (60 s) holds rank 1, so deleting it should move the 70 s entry
            // up.
            recordId = (await db.Records.SingleAsync(r => r.TrialId == trialId && r.Rank == 1)).RecordId;
        }

        // The server has to read ADMIN_KEY at request time for these steps to work, because the
        // variable is changed between requests. With no key configured, even an empty adminKey is
        // refused.
        Environment.SetEnvironmentVariable("ADMIN_KEY", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Game().DeleteAsync($"{Api}/{recordId}?adminKey=")).StatusCode);
        Environment.SetEnvironmentVariable("ADMIN_KEY", "board-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Game().DeleteAsync($"{Api}/{recordId}?adminKey=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Game().DeleteAsync($"{Api}/{recordId}?adminKey=board-key")).StatusCode);

        var entries = (await JsonAsync(await server.Game().GetAsync($"{Api}/timetrials/{trialId}"))).GetProperty("entries");
        var left = Assert.Single(entries.EnumerateArray());
        // After the deletion only one entry is left, and its rank has been renumbered from 2 to 1.
        Assert.Equal((second, 1), (left.GetProperty("synergyId").GetString(), left.GetProperty("rank").GetInt32()));
    }
}
