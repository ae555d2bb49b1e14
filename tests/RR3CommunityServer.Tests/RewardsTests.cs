/*
 * Tests for the rewards endpoints: daily login rewards with streaks, gold purchases, and time
 * trials created from the admin Rewards page. Streaks are tested by putting earlier claims
 * directly into the database and then claiming through the API. The time-trial test follows the
 * whole lifecycle: create it on the admin page, list and fetch it, submit times, claim once,
 * disable it, and delete it.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class RewardsTests(ServerFixture server)
{
    [Fact]
    public async Task DailyRewardIsClaimedOncePerDay()
    {
        var id = await server.NewPlayerAsync();
        var client = server.Game();
        Assert.False((await JsonAsync(await client.GetAsync($"/synergy/rewards/daily/{id}"))).GetProperty("claimed").GetBoolean());

        var claim = await JsonAsync(await client.PostAsync($"/synergy/rewards/daily/{id}/claim", null));
        Assert.Equal(1, claim.GetProperty("streak").GetInt32());
        // For a new player with a streak of 1, the reward is expected to be this amount of gold.
        Assert.Equal(55, claim.GetProperty("gold").GetInt32());
        // A second claim on the same day is refused with 400 and does not add to the streak.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/synergy/rewards/daily/{id}/claim", null)).StatusCode);

        var status = await JsonAsync(await client.GetAsync($"/synergy/rewards/daily/{id}"));
        Assert.True(status.GetProperty("claimed").GetBoolean());
        Assert.Equal(1, status.GetProperty("currentStreak").GetInt32());
    }

    [Fact]
    public async Task StreakGrowsOnlyAfterAClaimYesterday()
    {
        var yesterday = await server.NewPlayerAsync();
        var lapsed = await server.NewPlayerAsync();
        await using (var db = Database())
        {
            foreach (var (synergyId, daysAgo) in new[] { (yesterday, 1), (lapsed, 3) })
            {
                var user = await db.Users.SingleAsync(u => u.SynergyId == synergyId);
                // Claims are placed at noon UTC on the day so the stored time stays inside that
                // calendar day. One player claimed yesterday and the other three days ago.
                var claimed = DateTime.UtcNow.Date.AddDays(-daysAgo).AddHours(12);
                db.DailyRewards.Add(new DailyReward { UserId = user.Id, ClaimDate = claimed, ClaimedAt = claimed, StreakCount = 3, GoldAmount = 65 });
            }
            await db.SaveChangesAsync();
        }

        var continued = await JsonAsync(await server.Game().PostAsync($"/synergy/rewards/daily/{yesterday}/claim", null));
        // The claim yesterday had a streak of 3, so today's claim continues it to 4, and the
        // experience reward grows with the streak.
        Assert.Equal(4, continued.GetProperty("streak").GetInt32());
        Assert.Equal(140, continued.GetProperty("experience").GetInt32());
        var restarted = await JsonAsync(await server.Game().PostAsync($"/synergy/rewards/daily/{lapsed}/claim", null));
        // The last claim was three days ago, so the streak is broken and restarts at 1 instead of
        // continuing from 3.
        Assert.Equal(1, restarted.GetProperty("streak").GetInt32());
    }

    [Fact]
    public async Task GoldPurchaseIsRecordedForThePurchasesPage()
    {
        var id = await server.NewPlayerAsync();
        var reply = await JsonAsync(await server.Game().PostAsJsonAsync("/synergy/rewards/gold/purchase", new { synergyId = id, goldAmount = 250, sku = "gold_250" }));
        // The new player's balance equals the purchased amount, so the reply reports the balance
        // after the purchase.
        Assert.Equal(250, reply.GetProperty("newGoldBalance").GetInt32());

        await using var db = Database();
        var user = await db.Users.SingleAsync(u => u.SynergyId == id);
        var purchase = await db.Purchases.SingleAsync(p => p.UserId == user.Id);
        Assert.Equal(250, purchase.Quantity);
        // The purchase has to show up on the admin Purchases page when searching for gold, in a
        // table cell holding its id.
        Assert.Contains($"<td>{purchase.Id}</td>", await server.Admin.GetStringAsync("/Purchases?search=gold"));
    }

    [Fact]
    public async Task TimeTrialAddedOnTheAdminPageTakesSubmissionsAndOneClaim()
    {
        var name = $"Trial {Guid.NewGuid():N}";
        // Form values are posted as strings, the same way the admin page's form sends them; the
        // handler parses dates and numbers such as targetTime 90.5.
        await PostFormAsync(server.Admin, "/Rewards?handler=AddTrial", new()
        {
            ["name"] = name, ["trackName"] = "Spa", ["carName"] = "GT3", ["startDate"] = "2026-01-01",
            ["endDate"] = "2026-12-31", ["targetTime"] = "90.5", ["goldReward"] = "15", ["cashReward"] = "500"
        });
        int trialId;
        await using (var db = Database())
        {
            trialId = (await db.TimeTrials.SingleAsync(t => t.Name == name)).Id;
        }
        var client = server.Game();
        var trials = await JsonAsync(await client.GetAsync("/synergy/rewards/timetrials"));
        Assert.Contains(trials.GetProperty("timeTrials").EnumerateArray(), t => t.GetProperty("id").GetInt32() == trialId);
        var trial = await JsonAsync(await client.GetAsync($"/synergy/rewards/timetrials/{trialId}"));
        Assert.Equal(90.5, trial.GetProperty("targetTime").GetDouble());

        var id = await server.NewPlayerAsync();
        async Task<JsonElement> Submit(double seconds) => await JsonAsync(await client.PostAsJsonAsync(
            $"/synergy/rewards/timetrials/{trialId}/submit", new { synergyId = id, timeSeconds = seconds, carName = "GT3" }));
        // Both submissions improve on the previous best, so each is a personal best: 95 s first,
        // then 91.25 s.
        Assert.True((await Submit(95)).GetProperty("isPersonalBest").GetBoolean());
        Assert.True((await Submit(91.25)).GetProperty("isPersonalBest").GetBoolean());

        var results = await JsonAsync(await client.GetAsync($"/synergy/rewards/timetrials/player/{id}/results?trialId={trialId}"));
        // The first result returned is the 91.25 s time.
        Assert.Equal(91.25, results.GetProperty("results")[0].GetProperty("completionTime").GetDouble());

        var claimUrl = $"/synergy/rewards/timetrials/{trialId}/claim";
        var claim = await JsonAsync(await client.PostAsJsonAsync(claimUrl, new { synergyId = id }));
        // The claim pays the trial's goldReward of 15 that was set on the admin page.
        Assert.Equal(15, claim.GetProperty("goldReward").GetInt32());
        // Submissions are still accepted after claiming, but 99 s is slower than 91.25 s, so it is
        // not a personal best.
        Assert.False((await Submit(99)).GetProperty("isPersonalBest").GetBoolean());
        // The reward can be claimed only once per player.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(claimUrl, new { synergyId = id })).StatusCode);

        await PostFormAsync(server.Admin, "/Rewards?handler=ToggleTrial", new() { ["trialId"] = trialId.ToString() });
        // Toggling the trial turns it off, so the public endpoint no longer finds it.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/synergy/rewards/timetrials/{trialId}")).StatusCode);
        await PostFormAsync(server.Admin, "/Rewards?handler=DeleteTrial", new() { ["trialId"] = trialId.ToString() });
        Assert.DoesNotContain(name, await server.Admin.GetStringAsync("/Rewards"));
    }
}
