/*
 * Exercises the device-facing API. It covers one user id per device id, device id validation,
 * anonymous ids and tracking events. It also covers per-device settings shared between the game
 * API and the admin DeviceSettings page.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class DeviceApiTests(ServerFixture server)
{
    [Fact]
    public async Task DeviceIdMakesOneUserPerDevice()
    {
        var device = $"device-{Guid.NewGuid():N}";
        var client = server.Game();
        // Asking twice for the same device must return the same positive user id.
        var first = (await JsonAsync(await client.GetAsync($"/user/api/android/getDeviceID?deviceId={device}"))).GetProperty("data");
        var again = (await JsonAsync(await client.GetAsync($"/user/api/android/getDeviceID?deviceId={device}"))).GetProperty("data");
        Assert.True(first.GetProperty("userId").GetInt32() > 0);
        Assert.Equal(first.GetProperty("userId").GetInt32(), again.GetProperty("userId").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/user/api/android/getDeviceID?deviceId=")).StatusCode);
        // Eight different device ids requested at once must get eight different users, so
        // concurrent creation must not hand out a shared id.
        var together = await Task.WhenAll(Enumerable.Range(0, 8).Select(async i =>
            (await JsonAsync(await client.GetAsync($"/user/api/android/getDeviceID?deviceId={device}{i}"))).GetProperty("data").GetProperty("userId").GetInt32()));
        Assert.Equal(8, together.Distinct().Count());

        Assert.True((await JsonAsync(await client.GetAsync($"/user/api/android/validateDeviceID?deviceId={device}"))).GetProperty("success").GetBoolean());
        // An id that was never requested fails validation.
        Assert.False((await JsonAsync(await client.GetAsync("/user/api/android/validateDeviceID?deviceId=never-seen"))).GetProperty("success").GetBoolean());
        var anon = (await JsonAsync(await client.GetAsync("/user/api/android/getAnonUid"))).GetProperty("data");
        Assert.NotEmpty(anon.GetProperty("anonUid").GetString()!);
    }

    [Fact]
    public async Task TrackingEventsAreAccepted()
    {
        var client = server.Game();
        // A single event and a JSON array of events must each return success.
        var one = await client.PostAsJsonAsync("/tracking/api/core/logEvent", new { eventType = "race_start", timestamp = 1 });
        Assert.True((await JsonAsync(one)).GetProperty("success").GetBoolean());
        var many = await client.PostAsJsonAsync("/tracking/api/core/logEvents", new[] { new { eventType = "a" }, new { eventType = "b" } });
        Assert.True((await JsonAsync(many)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task DeviceSettingsDefaultValidateAndMatchTheAdminPage()
    {
        var device = $"device-{Guid.NewGuid():N}";
        var client = server.Game();
        var settings = await JsonAsync(await client.GetAsync($"/api/settings/getUserSettings?deviceId={device}"));
        // A device with no stored settings reads as mode "server".
        Assert.Equal("server", settings.GetProperty("mode").GetString());

        const string update = "/api/settings/updateUserSettings";
        // "cloud" is not an accepted mode, and "custom" without a serverUrl is refused. Both
        // return 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(update, new { deviceId = device, mode = "cloud" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(update, new { deviceId = device, mode = "custom" })).StatusCode);
        (await client.PostAsJsonAsync(update, new { deviceId = device, mode = "custom", serverUrl = "http://rr3.example" })).EnsureSuccessStatusCode();
        Assert.Contains("http://rr3.example", await server.Admin.GetStringAsync("/DeviceSettings"));

        // The admin form writes the same rows that the game API reads, so the game client sees
        // "offline" next.
        await PostFormAsync(server.Admin, "/DeviceSettings?handler=AddOrUpdate", new() { ["deviceId"] = device, ["mode"] = "offline", ["serverUrl"] = "" });
        Assert.Equal("offline", (await JsonAsync(await client.GetAsync($"/api/settings/getUserSettings?deviceId={device}"))).GetProperty("mode").GetString());
        // The game client has no admin cookie and gets 401, while the signed-in admin client
        // receives the full list.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/settings/getAllUserSettings")).StatusCode);
        var all = await JsonAsync(await server.Admin.GetAsync("/api/settings/getAllUserSettings"));
        Assert.Contains(all.EnumerateArray(), s => s.GetProperty("deviceId").GetString() == device);

        var after = await PostFormAsync(server.Admin, "/DeviceSettings?handler=Delete", new() { ["deviceId"] = device });
        Assert.DoesNotContain(device, after);
    }
}
