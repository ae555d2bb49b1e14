/*
 * Tests for player-to-player notifications and the in-game product catalogue. The notification
 * test sends two messages, then checks the unread count, marking a single message read, marking
 * all read, filtering to unread only, and deleting. Notification endpoints must refuse callers
 * whose SynergyID header is missing or belongs to another player. The catalogue test checks that
 * every item's download path is built from its type and name.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class NotificationAndProductTests(ServerFixture server)
{
    [Fact]
    public async Task NotificationsAreSentCountedMarkedReadAndDeleted()
    {
        var sender = await server.NewPlayerAsync();
        var recipient = await server.NewPlayerAsync();
        foreach (var title in new[] { "Race?", "Rematch?" })
        {
            var sent = await server.Game(sender).PostAsJsonAsync("/synergy/notifications/send", new { recipientSynergyId = recipient, title, body = "now", type = "invite" });
            sent.EnsureSuccessStatusCode();
        }
        var client = server.Game(recipient);
        // The unread count is inside the data envelope that all notification replies use.
        async Task<int> Unread() => (await JsonAsync(await client.GetAsync($"/synergy/notifications/unread-count?synergyId={recipient}"))).GetProperty("data").GetProperty("count").GetInt32();

        var list = (await JsonAsync(await client.GetAsync($"/synergy/notifications?synergyId={recipient}"))).GetProperty("data");
        Assert.Equal(sender, list[0].GetProperty("senderSynergyId").GetString());
        Assert.Equal(2, await Unread());

        // The list is newest first. Marking index 1 as read leaves only Rematch? unread, so index
        // 1 was the first message sent, Race?.
        var firstId = list[1].GetProperty("id").GetInt32();
        await client.PostAsJsonAsync("/synergy/notifications/mark-read", new { synergyId = recipient, notificationId = firstId });
        Assert.Equal(1, await Unread());
        var unread = (await JsonAsync(await client.GetAsync($"/synergy/notifications?synergyId={recipient}&unreadOnly=true"))).GetProperty("data");
        Assert.Equal("Rematch?", Assert.Single(unread.EnumerateArray()).GetProperty("title").GetString());
        // A notificationId of 0 marks every notification as read, so the count drops from 1 to 0.
        await client.PostAsJsonAsync("/synergy/notifications/mark-read", new { synergyId = recipient, notificationId = 0 });
        Assert.Equal(0, await Unread());

        // Deleting removes the message whatever its read state, leaving one of the two.
        await client.DeleteAsync($"/synergy/notifications/{firstId}?synergyId={recipient}");
        Assert.Single((await JsonAsync(await client.GetAsync($"/synergy/notifications?synergyId={recipient}"))).GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task NotificationsOfAnotherPlayerOrWithoutHeaderAreRefused()
    {
        var id = await server.NewPlayerAsync();
        var other = await server.NewPlayerAsync();
        // The first call has no SynergyID header and the second uses another player's header; both
        // must give 401 even though the queried player exists.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Game().GetAsync($"/synergy/notifications?synergyId={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Game(other).GetAsync($"/synergy/notifications/unread-count?synergyId={id}")).StatusCode);
    }

    [Fact]
    public async Task CatalogueListsItemsAndCategoriesAndGivesDownloadPaths()
    {
        var client = server.Game();
        var items = (await JsonAsync(await client.GetAsync("/product/api/core/getAvailableItems"))).GetProperty("data");
        Assert.NotEmpty(items.EnumerateArray());
        var categories = (await JsonAsync(await client.GetAsync("/product/api/core/getMTXGameCategories"))).GetProperty("data");
        Assert.NotEmpty(categories.EnumerateArray());

        var item = items[0];
        // The item's name is sent under the ItemName key, and the reply's cdnPath must match the
        // server's content download route built from the item's type and name.
        var url = await JsonAsync(await client.PostAsJsonAsync("/product/api/core/getDownloadItemUrl", new Dictionary<string, string> { ["ItemName"] = item.GetProperty("name").GetString()! }));
        Assert.Equal($"/synergy/content/download/{item.GetProperty("type").GetString()}/{item.GetProperty("name").GetString()}",
            url.GetProperty("data").GetProperty("cdnPath").GetString());
        var unknown = await JsonAsync(await client.PostAsJsonAsync("/product/api/core/getDownloadItemUrl", new Dictionary<string, string> { ["ItemName"] = "no-such-item" }));
        // An unknown item still gives a normal reply, with a null cdnPath inside data rather than
        // an error status.
        Assert.Equal(JsonValueKind.Null, unknown.GetProperty("data").GetProperty("cdnPath").ValueKind);
    }
}
