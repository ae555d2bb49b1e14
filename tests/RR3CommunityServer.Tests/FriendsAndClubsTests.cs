/*
 * Covers friendships, gifts and clubs between players made by the fixture. A friend request is an
 * invitation that the receiver accepts, and gifts go only between friends and can be claimed once.
 * A club join depends on the club's IsOpen flag and its member limit. The helpers build
 * friendships through the public add and accept endpoints, so every test here also depends on
 * those two working.
 */
namespace RR3CommunityServer.Tests;

[Collection("server")]
public class FriendsAndClubsTests(ServerFixture server)
{
    private const string Api = "/synergy/friends";

    /// <summary>
    /// Sends a request from one player to the target named in the query string. It returns the
    /// response's userId field, which the tests use as the invitation id.
    /// </summary>
    private async Task<int> RequestAsync(string from, string query)
    {
        var sent = await server.Game().PostAsync($"{Api}/add?synergyId={from}&{query}", null);
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        return (await JsonAsync(sent)).GetProperty("userId").GetInt32();
    }

    /// <summary>
    /// Player a sends the request and player b accepts it, and the accept response is not checked
    /// here.
    /// </summary>
    private async Task BefriendAsync(string a, string b) =>
        await server.Game().PostAsync($"{Api}/accept?synergyId={b}&invitationId={await RequestAsync(a, $"targetSynergyId={b}")}", null);

    [Fact]
    public async Task FriendRequestIsAcceptedListedAndRemoved()
    {
        var ann = await server.NewPlayerAsync("ann");
        var ben = await server.NewPlayerAsync("ben");
        var client = server.Game();

        var invitationId = await RequestAsync(ann, $"targetSynergyId={ben}");
        // While ann's request is pending, ben cannot send one back to her, and he gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Api}/add?synergyId={ben}&targetUsername={ann}", null)).StatusCode);
        var pending = await JsonAsync(await client.GetAsync($"{Api}/invitations/pending?synergyId={ben}"));
        Assert.Equal(invitationId, pending.GetProperty("invitations")[0].GetProperty("invitationId").GetInt32());

        await client.PostAsync($"{Api}/accept?synergyId={ben}&invitationId={invitationId}", null);
        var friends = await JsonAsync(await client.GetAsync($"{Api}/list?synergyId={ann}"));
        Assert.Equal(ben, Assert.Single(friends.GetProperty("friends").EnumerateArray()).GetProperty("synergyId").GetString());

        // The accepting side can remove the friendship. Ann's list is then empty, and a second
        // removal finds nothing and returns 404.
        await client.DeleteAsync($"{Api}/remove?synergyId={ben}&friendSynergyId={ann}");
        Assert.Equal(0, (await JsonAsync(await client.GetAsync($"{Api}/list?synergyId={ann}"))).GetProperty("totalCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Api}/remove?synergyId={ben}&friendSynergyId={ann}")).StatusCode);
    }

    [Fact]
    public async Task RequestByUsernameAndSearchIgnoringCaseWithoutTheAsker()
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var asker = await server.NewPlayerAsync($"srch{tag}");
        // Both players share a name prefix. The search must match it in any case and leave out the
        // player who searched.
        var found = await server.NewPlayerAsync($"srch{tag}");

        var search = await JsonAsync(await server.Game().GetAsync($"{Api}/search?query=SRCH{tag.ToUpperInvariant()}&requestingSynergyId={asker}"));
        Assert.Equal(found, Assert.Single(search.GetProperty("users").EnumerateArray()).GetProperty("synergyId").GetString());

        // This time the request names its target through targetUsername, not targetSynergyId.
        await RequestAsync(asker, $"targetUsername={found}");
        var pending = await JsonAsync(await server.Game().GetAsync($"{Api}/invitations/pending?synergyId={found}"));
        Assert.Equal(asker, pending.GetProperty("invitations")[0].GetProperty("synergyId").GetString());
    }

    [Fact]
    public async Task GiftsGoToFriendsOnlyAndAreClaimedOnce()
    {
        var giver = await server.NewPlayerAsync();
        var friend = await server.NewPlayerAsync();
        var stranger = await server.NewPlayerAsync();
        await BefriendAsync(giver, friend);
        var client = server.Game();

        // The stranger is not a friend, so the gift is refused.
        var refused = await client.PostAsJsonAsync($"{Api}/gift/send", new { senderSynergyId = giver, recipientSynergyId = stranger, giftType = "gold" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var sent = await client.PostAsJsonAsync($"{Api}/gift/send", new { senderSynergyId = giver, recipientSynergyId = friend, giftType = "gold", giftData = "100" });
        // Like the invitation id, the gift id comes back in the userId field.
        var giftId = (await JsonAsync(sent)).GetProperty("userId").GetInt32();

        var pending = await JsonAsync(await client.GetAsync($"{Api}/gifts/pending?synergyId={friend}"));
        Assert.Equal(giver, pending.GetProperty("gifts")[0].GetProperty("senderSynergyId").GetString());
        var claimed = await JsonAsync(await client.PostAsync($"{Api}/gifts/claim?synergyId={friend}&giftId={giftId}", null));
        Assert.Equal("100", claimed.GetProperty("giftData").GetString());
        // A second claim of the same gift is refused, and afterwards the pending list is empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Api}/gifts/claim?synergyId={friend}&giftId={giftId}", null)).StatusCode);
        Assert.Equal(0, (await JsonAsync(await client.GetAsync($"{Api}/gifts/pending?synergyId={friend}"))).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task OpenClubsApproveClosedClubsHoldAndFullClubsRefuse()
    {
        var leader = await server.NewPlayerAsync();
        var joiner = await server.NewPlayerAsync();
        var late = await server.NewPlayerAsync();
        Club open, closed;
        await using (var db = Database())
        {
            var leaderId = (await db.Users.SingleAsync(u => u.SynergyId == leader)).Id;
            // MaxMembers 1 lets exactly one player in, and IsOpen makes joins immediate. The
            // closed club leaves IsOpen false, so it holds applications.
            open = new Club { ClubName = $"Open {leader}", LeaderId = leaderId, MaxMembers = 1, IsPublic = true, IsOpen = true, TrophyMedal = 1_000_000 };
            closed = new Club { ClubName = $"Closed {leader}", LeaderId = leaderId, MaxMembers = 5, IsPublic = true };
            db.Clubs.AddRange(open, closed);
            await db.SaveChangesAsync();
        }
        var client = server.Game();

        var list = await JsonAsync(await client.GetAsync("/synergy/clubs/list?recruitingOnly=true"));
        var first = list.GetProperty("clubs")[0];
        // The recruiting list is expected to start with the open club, and its leaderName shows
        // the leader's synergy id.
        Assert.Equal(open.ClubId, first.GetProperty("clubId").GetInt32());
        Assert.Equal(leader, first.GetProperty("leaderName").GetString());

        Assert.Contains("successfully joined", (await JsonAsync(await client.PostAsync($"/synergy/clubs/join?synergyId={joiner}&clubId={open.ClubId}", null))).GetProperty("message").GetString());
        Assert.Contains("applied", (await JsonAsync(await client.PostAsync($"/synergy/clubs/join?synergyId={joiner}&clubId={closed.ClubId}", null))).GetProperty("message").GetString());
        // The open club is full after one join, so the next player gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/synergy/clubs/join?synergyId={late}&clubId={open.ClubId}", null)).StatusCode);

        var members = await JsonAsync(await client.GetAsync($"/synergy/clubs/{open.ClubId}/members"));
        // No member row was added for the leader, so only the joiner is listed. The closed club's
        // pending applicant is not counted as a member.
        Assert.Equal(joiner, Assert.Single(members.GetProperty("members").EnumerateArray()).GetProperty("synergyId").GetString());
        Assert.Equal(0, (await JsonAsync(await client.GetAsync($"/synergy/clubs/{closed.ClubId}/members"))).GetProperty("count").GetInt32());
    }
}
