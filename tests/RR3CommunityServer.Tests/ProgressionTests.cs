/*
 * Tests for progression endpoints: saving and loading full player data, plus the event endpoints
 * for XP updates, car purchases, upgrades and career completion. Players created by the fixture
 * start at level 1 with no saved data. A save then changes both the load result and the level
 * shown on the player's progression page. Requests that leave out the synergy id are expected to
 * be refused.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class ProgressionTests(ServerFixture server)
{
    [Fact]
    public async Task SavedPlayerDataLoadsBackAndShowsInProgression()
    {
        var id = await server.NewPlayerAsync();
        var client = server.Game();
        // The player already exists because NewPlayerAsync created it, but nothing has been saved
        // yet, so loading gives 404 rather than empty data.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/synergy/progression/save/{id}/load")).StatusCode);
        Assert.Equal(1, (await JsonAsync(await client.GetAsync($"/synergy/progression/player/{id}"))).GetProperty("level").GetInt32());

        var save = await client.PostAsJsonAsync($"/synergy/progression/save/{id}",
            new { playerName = "Ann", level = 7, experience = 1200, cash = 5000, gold = 40, clanTag = "AB" });
        Assert.Equal("Player data saved", (await JsonAsync(save)).GetProperty("message").GetString());

        var loaded = await JsonAsync(await client.GetAsync($"/synergy/progression/save/{id}/load"));
        Assert.Equal("Ann", loaded.GetProperty("playerName").GetString());
        Assert.Equal(1200, loaded.GetProperty("experience").GetInt32());
        Assert.Equal("AB", loaded.GetProperty("clanTag").GetString());
        Assert.Equal(JsonValueKind.Null, loaded.GetProperty("clanName").ValueKind);
        // A save sets lastSave but leaves lastLogin null, because saving is not a login.
        Assert.NotEqual(JsonValueKind.Null, loaded.GetProperty("lastSave").ValueKind);
        Assert.Equal(JsonValueKind.Null, loaded.GetProperty("lastLogin").ValueKind);
        // The saved level also appears on the progression endpoint, so both endpoints read the
        // same player record.
        Assert.Equal(7, (await JsonAsync(await client.GetAsync($"/synergy/progression/player/{id}"))).GetProperty("level").GetInt32());
    }

    [Fact]
    public async Task ProgressionEventsAnswerForAPlayerAndRefuseAMissingId()
    {
        var id = await server.NewPlayerAsync();
        var client = server.Game();

        // Each event endpoint is checked only by the field it echoes back; the test does not read
        // the player afterwards.
        var update = await JsonAsync(await client.PostAsJsonAsync($"/synergy/progression/player/{id}/update", new { experience = 300, newLevel = 4 }));
        Assert.Equal(4, update.GetProperty("newLevel").GetInt32());
        var car = await JsonAsync(await client.PostAsJsonAsync("/synergy/progression/car/purchase", new { synergyId = id, carName = "GT3", price = 900 }));
        Assert.Equal("GT3", car.GetProperty("carName").GetString());
        var upgrade = await JsonAsync(await client.PostAsJsonAsync("/synergy/progression/car/upgrade", new { synergyId = id, upgradeType = "engine", upgradeLevel = 2 }));
        Assert.Equal(2, upgrade.GetProperty("upgradeLevel").GetInt32());
        var career = await JsonAsync(await client.PostAsJsonAsync("/synergy/progression/career/complete", new { synergyId = id, careerEventId = "e1", completionTime = 61.2 }));
        // The expected gold amount here is fixed by the server's career reward, not by anything in
        // the request.
        Assert.Equal(1000, career.GetProperty("rewards").GetProperty("gold").GetInt32());

        // The body has no synergyId, so the purchase cannot be tied to a player and gives 400.
        var noId = await client.PostAsJsonAsync("/synergy/progression/car/purchase", new { carName = "GT3" });
        Assert.Equal(HttpStatusCode.BadRequest, noId.StatusCode);
    }
}
