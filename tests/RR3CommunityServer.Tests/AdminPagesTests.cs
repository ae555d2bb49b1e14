/*
 * Drives the admin Razor Pages through the shared test server. It covers registration and sign-in
 * rules, the redirect to /Login after logout, and the search, delete, totals and cleanup handlers
 * of the users, sessions, purchases, rewards and settings pages. The "server" collection shares
 * one ServerFixture, and xUnit runs a collection's tests one at a time. Each test therefore makes
 * its own uniquely named rows and checks its own ids or deltas, not absolute counts.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class AdminPagesTests(ServerFixture server)
{
    /// <summary>
    /// Every one of these pages must send a signed-out browser to the login path.
    /// </summary>
    private static readonly string[] AdminPages = ["/Index", "/Users", "/Sessions", "/Purchases", "/Rewards", "/Settings", "/DeviceSettings"];

    private static Dictionary<string, string> Account(string name, string password, string confirm) =>
        new() { ["Username"] = name, ["Password"] = password, ["ConfirmPassword"] = confirm };

    [Fact]
    public async Task RegisterRefusesBadInputAndOnlyTheFirstAccountSignsIn()
    {
        var browser = server.Browser();
        // The name is "racer" plus 32 hex digits cut to 16 characters, which leaves "racer"
        // followed by 11 hex digits.
        var name = $"racer{Guid.NewGuid():N}"[..16];
        Assert.Contains("Username and password are required", await PostFormAsync(browser, "/Register", Account("", "pw", "pw")));
        // The confirmation differs only in case, so refusing it needs a case-sensitive comparison.
        Assert.Contains("Passwords do not match", await PostFormAsync(browser, "/Register", Account(name, "pw", "pW")));
        Assert.Contains("Account created successfully!", await PostFormAsync(browser, "/Register", Account(name, "pw", "pw")));
        Assert.Contains("Username already exists", await PostFormAsync(browser, "/Register", Account(name, "pw", "pw")));

        // A freshly registered account cannot sign in to the admin pages. Only the fixture's admin
        // name and password can.
        Assert.Contains("Invalid admin credentials", await PostFormAsync(browser, "/Login", new() { ["Username"] = name, ["Password"] = "pw" }));
        Assert.Contains("Invalid admin credentials", await PostFormAsync(browser, "/Login", new() { ["Username"] = "admin", ["Password"] = "wrong" }));
        var index = await PostFormAsync(browser, "/Login", new() { ["Username"] = "admin", ["Password"] = "secret" });
        Assert.Contains("href=\"/Sessions\"", index);

        await browser.GetAsync("/Logout");
        foreach (var page in AdminPages)
        {
            var response = await browser.GetAsync(page);
            // Each request is redirected, so the final request URI, not the status code, shows
            // that the login page was reached.
            Assert.Equal("/Login", response.RequestMessage!.RequestUri!.AbsolutePath);
        }
    }

    [Fact]
    public async Task UsersPageSearchesByHandleAndDeletes()
    {
        var handle = $"steam{Guid.NewGuid():N}";
        int userId;
        await using (var db = Database())
        {
            var user = new Data.User { SteamHandle = handle, DateTimeSpentPlaying = DateTime.UtcNow };
            db.Users.Add(user);
            await db.SaveChangesAsync();
            userId = user.Id;
        }

        // The handle is searched in upper case, so the page's search must ignore case.
        Assert.Contains(handle, await server.Admin.GetStringAsync($"/Users?search={handle.ToUpperInvariant()}"));
        var after = await PostFormAsync(server.Admin, "/Users?handler=Delete", new() { ["userId"] = userId.ToString() });
        Assert.DoesNotContain(handle, after);
    }

    [Fact]
    public async Task SynergyRequestsKeepOneSessionThatThePageListsAndCleansUp()
    {
        var id = await server.NewPlayerAsync();
        await server.Game(id).GetAsync("/product/api/core/getAvailableItems");
        await server.Game(id).GetAsync("/product/api/core/getAvailableItems");
        int userId;
        await using (var db = Database())
        {
            userId = (await db.Users.SingleAsync(u => u.SynergyId == id)).Id;
            // Two game requests with the same id must leave exactly one session, and that session
            // must still be valid.
            Assert.True(Assert.Single(await db.Sessions.Where(s => s.UserId == userId).ToListAsync()).IsValid);
            // An already expired session is added directly, giving the cleanup handler something
            // to remove.
            db.Sessions.Add(new Session { UserId = userId, Created = DateTime.UtcNow.AddDays(-3), Expires = DateTime.UtcNow.AddDays(-2) });
            await db.SaveChangesAsync();
        }

        var page = await server.Admin.GetStringAsync("/Sessions");
        Assert.Contains($"<td>{userId}</td>", page);
        await PostFormAsync(server.Admin, "/Sessions?handler=CleanupExpired", new());
        await using (var db = Database())
        {
            var left = Assert.Single(await db.Sessions.Where(s => s.UserId == userId).ToListAsync());
            Assert.True(left.IsValid);
            await PostFormAsync(server.Admin, "/Sessions?handler=Delete", new() { ["sessionId"] = left.SessionId.ToString() });
            // AnyAsync queries the database, so it sees the server's deletion even though this
            // context loaded the row earlier.
            Assert.False(await db.Sessions.AnyAsync(s => s.UserId == userId));
        }
    }

    [Fact]
    public async Task PurchasesPageTotalsSearchesAndDeletes()
    {
        var type = $"pack{Guid.NewGuid():N}";
        await using var db = Database();
        var purchases = new[] { new Purchase { ItemType = type, Price = 1.99m, Quantity = 3 }, new Purchase { ItemType = type, Price = 4.99m, Quantity = 1 } };
        db.Purchases.AddRange(purchases);
        await db.SaveChangesAsync();

        // 1.99 × 3 + 4.99 × 1 = 5.97 + 4.99 = 10.96. The unique item type keeps other tests'
        // purchases out of the total.
        Assert.Contains("Total value: 10.96", await server.Admin.GetStringAsync($"/Purchases?search={type}"));
        var after = await PostFormAsync(server.Admin, "/Purchases?handler=Delete", new() { ["purchaseId"] = purchases[0].Id.ToString() });
        Assert.DoesNotContain($"<td>{purchases[0].Id}</td>", after);
        Assert.Contains($"<td>{purchases[1].Id}</td>", after);
    }

    [Fact]
    public async Task RewardsPageCountsTodaysClaimsAndShowsThem()
    {
        var id = await server.NewPlayerAsync();
        // Reads the integer after "label: " on the page. Counts are compared before and after the
        // claim because other tests also claim rewards.
        static int Count(string page, string label) => int.Parse(System.Text.RegularExpressions.Regex.Match(page, label + @": (\d+)").Groups[1].Value);
        var before = await server.Admin.GetStringAsync("/Rewards");
        await server.Game().PostAsync($"/synergy/rewards/daily/{id}/claim", null);
        var after = await server.Admin.GetStringAsync("/Rewards");

        Assert.Equal(Count(before, "Daily rewards claimed today") + 1, Count(after, "Daily rewards claimed today"));
        // A single claim is expected to add 55 gold to the day's total.
        Assert.Equal(Count(before, "Gold given by daily rewards") + 55, Count(after, "Gold given by daily rewards"));
    }

    [Fact]
    public async Task SettingsPageShowsCountsAndResetEmptiesThePlayerTables()
    {
        await server.NewPlayerAsync();
        var page = await server.Admin.GetStringAsync("/Settings");
        Assert.Contains("Server URL: http://localhost", page);
        Assert.DoesNotContain("Users: 0", page);

        // The reset empties the player tables for the whole shared server, not only this test's
        // rows.
        var reset = await PostFormAsync(server.Admin, "/Settings?handler=ResetDatabase", new());
        Assert.Contains("Users: 0", reset);
        Assert.Contains("Sessions: 0", reset);
    }
}
