/*
 * Serves the friend, gift and club endpoints. Each action opens its own RR3DbContext, resolves the
 * caller by SynergyId, reads or changes rows and maps them to response DTOs. A friendship is a
 * single Invitations row per pair of users, in either direction, whose Status goes from "pending"
 * to "accepted"; removing the friendship deletes the row. The list, remove and gift endpoints all
 * look for that accepted row in both directions, and gifts can only flow between such pairs and
 * are flagged claimed once. Club actions use absolute routes under /synergy/clubs, and only
 * "approved" ClubMembers rows count toward membership and capacity.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

/// <summary>
/// The base route is synergy/friends. The club actions override it with routes that start with a
/// slash, so they answer under /synergy/clubs. The controller holds no fields, so no state is
/// shared between requests.
/// </summary>
[ApiController]
[Route("synergy/friends")]
public class FriendsController : ControllerBase
{
    /// <summary>
    /// GET /synergy/friends/list - Get friends list with online status
    /// </summary>
    [HttpGet("list")]
    public async Task<ActionResult<FriendsListResponse>> GetFriendsList([FromQuery] string synergyId)
    {
        try
        {
            // A fresh context per request is disposed when the method returns, so no tracked
            // entity outlives the call.
            using var context = new RR3DbContext();

            var user = await context.Users.FirstOrDefaultAsync(u => u.SynergyId == synergyId);
            // An unknown caller gets 404 with an empty list and zero counts rather than a message.
            if (user == null)
            {
                return NotFound(new FriendsListResponse
                {
                    Status = "error",
                    Friends = new(),
                    TotalCount = 0,
                    OnlineCount = 0
                });
            }

            // Get accepted friends (either direction)
            var friendships = await context.Invitations
                .Include(i => i.FromUser)
                .Include(i => i.ToUser)
                .Where(i => (i.FromUserId == user.UserId || i.ToUserId == user.UserId) && i.Status == "accepted")
                .ToListAsync();

            // This list gets one DTO per accepted invitation whose other user loaded.
            var friends = new List<FriendDto>();

            foreach (var friendship in friendships)
            {
                // The friend is whichever side is not the caller. If the caller sent the
                // invitation it is ToUser, otherwise FromUser. This is why one row serves both
                // users.
                var friendUser = friendship.FromUserId == user.UserId ? friendship.ToUser : friendship.FromUser;
                // Rows whose navigation did not load are skipped, so TotalCount counts only
                // resolved friends.
                if (friendUser == null) continue;

                // Online status is not tracked; always offline
                var isOnline = false;

                // Get best rank from records
                var bestRank = await context.Records
                    .Where(r => r.UserId == friendUser.UserId)
                    .MinAsync(r => (int?)r.Rank);

                // BestRank is the lowest Rank over all of the friend's Records. The cast to int?
                // makes MinAsync return null for a friend with no records instead of throwing. The
                // query runs once per friend, and BumpuciId simply repeats SynergyId.
                friends.Add(new FriendDto
                {
                    SynergyId = friendUser.SynergyId,
                    Username = friendUser.Username,
                    BumpuciId = friendUser.SynergyId,
                    OnlineStatus = isOnline ? "online" : "offline",
                    BestRank = bestRank,
                    Relationship = "friend",
                    Status = "accepted",
                    InvitationId = friendship.InvitationId,
                    InGame = isOnline,
                    SpectatingSynergyId = null
                });
            }

            // OnlineCount is computed from the DTOs rather than hard-coded, so with isOnline fixed
            // to false it is always 0.
            return Ok(new FriendsListResponse
            {
                Status = "success",
                Friends = friends,
                TotalCount = friends.Count,
                OnlineCount = friends.Count(f => f.OnlineStatus == "online")
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The client gets a 500 with an empty list and
            // zero counts.
            Console.WriteLine($"[GetFriendsList] Error: {ex.Message}");
            return StatusCode(500, new FriendsListResponse
            {
                Status = "error",
                Friends = new(),
                TotalCount = 0,
                OnlineCount = 0
            });
        }
    }

    /// <summary>
    /// POST /synergy/friends/add - Send friend request
    /// </summary>
    [HttpPost("add")]
    public async Task<ActionResult<SimpleResponse>> SendFriendRequest(
        [FromQuery] string synergyId,
        [FromQuery] string? targetSynergyId = null,
        [FromQuery] string? targetUsername = null)
    {
        try
        {
            // Parameters are checked before any database work. The target needs at least one of
            // the two identifiers.
            if (string.IsNullOrEmpty(synergyId))
            {
                return BadRequest(new SimpleResponse
                {
                    Status = "error",
                    Message = "Missing required parameter: synergyId"
                });
            }

            if (string.IsNullOrEmpty(targetSynergyId) && string.IsNullOrEmpty(targetUsername))
            {
                return BadRequest(new SimpleResponse
                {
                    Status = "error",
                    Message = "Must provide either targetSynergyId or targetUsername"
                });
            }

            using var context = new RR3DbContext();

            // Find from user (the one sending the request)
            var fromUser = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId);

            if (fromUser == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "Your user account not found"
                });
            }

            // Find to user (the one receiving the request)
            User? toUser = null;
            // targetSynergyId wins when both are given; targetUsername is only consulted when the
            // id is empty. A username lookup takes the first matching user.
            if (!string.IsNullOrEmpty(targetSynergyId))
            {
                toUser = await context.Users
                    .FirstOrDefaultAsync(u => u.SynergyId == targetSynergyId);
            }
            else if (!string.IsNullOrEmpty(targetUsername))
            {
                toUser = await context.Users
                    .FirstOrDefaultAsync(u => u.Username == targetUsername);
            }

            if (toUser == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "Target user not found"
                });
            }

            // Check if already friends or invitation exists
            var existingInvitation = await context.Invitations
                .FirstOrDefaultAsync(i =>
                    (i.FromUserId == fromUser.UserId && i.ToUserId == toUser.UserId) ||
                    (i.FromUserId == toUser.UserId && i.ToUserId == fromUser.UserId));

            // Any existing row between the pair blocks a new request, whatever its direction or
            // status. So a pending request either way, or an accepted friendship, gives the same
            // 400, and this endpoint never creates a second row for a pair.
            if (existingInvitation != null)
            {
                return BadRequest(new SimpleResponse
                {
                    Status = "error",
                    Message = "Friend request already exists or you are already friends"
                });
            }

            // Create new invitation
            var invitation = new Invitation
            {
                FromUserId = fromUser.UserId,
                ToUserId = toUser.UserId,
                Status = "pending",
                Message = null
            };

            context.Invitations.Add(invitation);
            // The save must come before building the response, because InvitationId is assigned by
            // the database on insert.
            await context.SaveChangesAsync();

            // The new InvitationId travels back in the UserId field. It is the value
            // AcceptFriendRequest expects.
            return Ok(new SimpleResponse
            {
                Status = "success",
                Message = $"Friend request sent to {toUser.Username}",
                UserId = invitation.InvitationId
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SendFriendRequest] Error: {ex.Message}");
            return StatusCode(500, new SimpleResponse
            {
                Status = "error",
                Message = "Failed to send friend request"
            });
        }
    }

    /// <summary>
    /// POST /synergy/friends/accept - Accept friend request
    /// </summary>
    [HttpPost("accept")]
    public async Task<ActionResult<SimpleResponse>> AcceptFriendRequest(
        [FromQuery] string synergyId,
        [FromQuery] int invitationId)
    {
        // Only the recipient can accept. The lookup demands that ToUserId is the caller and Status
        // is "pending". The sender, a third user and an already accepted id all get the same 404.
        try
        {
            using var context = new RR3DbContext();

            // Find the user accepting the request
            var user = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId);

            if (user == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "User not found"
                });
            }

            // Find the invitation
            var invitation = await context.Invitations
                .FirstOrDefaultAsync(i =>
                    i.InvitationId == invitationId &&
                    i.ToUserId == user.UserId &&
                    i.Status == "pending");

            if (invitation == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "Friend request not found"
                });
            }

            // Accept the invitation
            invitation.Status = "accepted";
            // The tracked invitation's new status is written here. From then on the row appears in
            // both users' friends lists and allows gifts between them.
            await context.SaveChangesAsync();

            return Ok(new SimpleResponse
            {
                Status = "success",
                Message = "Friend request accepted"
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AcceptFriendRequest] Error: {ex.Message}");
            return StatusCode(500, new SimpleResponse
            {
                Status = "error",
                Message = "Failed to accept friend request"
            });
        }
    }

    /// <summary>
    /// DELETE /synergy/friends/remove - Remove friend
    /// </summary>
    [HttpDelete("remove")]
    public async Task<ActionResult<SimpleResponse>> RemoveFriend(
        [FromQuery] string synergyId,
        [FromQuery] string friendSynergyId)
    {
        try
        {
            // Both users are resolved before searching, and one 404 message covers either one
            // missing.
            using var context = new RR3DbContext();

            // Find both users
            var user = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId);

            var friend = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == friendSynergyId);

            if (user == null || friend == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "User not found"
                });
            }

            // Find accepted friendship invitation (either direction)
            var friendship = await context.Invitations
                .FirstOrDefaultAsync(i =>
                    ((i.FromUserId == user.UserId && i.ToUserId == friend.UserId) ||
                     (i.FromUserId == friend.UserId && i.ToUserId == user.UserId)) &&
                    i.Status == "accepted");

            // Only an accepted friendship can be removed. A pending request between the two users
            // also yields "Friend not found".
            if (friendship == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "Friend not found"
                });
            }

            // Remove friendship
            context.Invitations.Remove(friendship);
            // Deleting the row rather than changing its status means SendFriendRequest, which
            // blocks while any row exists, will accept a new request from either side.
            await context.SaveChangesAsync();

            return Ok(new SimpleResponse
            {
                Status = "success",
                Message = "Friend removed"
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoveFriend] Error: {ex.Message}");
            return StatusCode(500, new SimpleResponse
            {
                Status = "error",
                Message = "Failed to remove friend"
            });
        }
    }

    /// <summary>
    /// GET /synergy/friends/search?query={username} - Search users by username
    /// </summary>
    [HttpGet("search")]
    public async Task<ActionResult<UserSearchResponse>> SearchUsers(
        [FromQuery] string query,
        [FromQuery] string? requestingSynergyId = null,
        [FromQuery] int limit = 20)
    {
        try
        {
            // A blank or whitespace query returns HTTP 200 with status "error" and no users,
            // rather than a 400.
            if (string.IsNullOrWhiteSpace(query))
            {
                return Ok(new UserSearchResponse
                {
                    Status = "error",
                    Users = new(),
                    Count = 0
                });
            }

            using var context = new RR3DbContext();

            // Get requesting user ID if provided
            int? requestingUserId = null;
            // An unknown requestingSynergyId leaves requestingUserId null, so no one is excluded.
            if (!string.IsNullOrEmpty(requestingSynergyId))
            {
                var requestingUser = await context.Users
                    .FirstOrDefaultAsync(u => u.SynergyId == requestingSynergyId);
                requestingUserId = requestingUser?.UserId;
            }

            // Search users by username (case-insensitive partial match)
            var usersQuery = context.Users
                .Where(u => EF.Functions.ILike(u.Username, $"%{query}%"));

            // Exclude the requesting user from results
            if (requestingUserId.HasValue)
            {
                // This filter is added only when the requester resolved to a user.
                usersQuery = usersQuery.Where(u => u.Id != requestingUserId.Value);
            }

            // limit caps the rows fetched. No ordering is applied, so when more users match than
            // the limit, the database decides which ones are returned.
            var users = await usersQuery
                .Take(limit)
                .ToListAsync();

            var userDtos = new List<FriendDto>();

            // Like the friends list, this runs one MinAsync query per result. BestRank is null for
            // users without records.
            foreach (var user in users)
            {
                // Get best rank from records
                var bestRank = await context.Records
                    .Where(r => r.UserId == user.UserId)
                    .MinAsync(r => (int?)r.Rank);

                // Relationship, Status and InvitationId stay null because search does not check
                // whether the caller and this user already share an invitation.
                userDtos.Add(new FriendDto
                {
                    SynergyId = user.SynergyId,
                    Username = user.Username,
                    BumpuciId = user.SynergyId,
                    OnlineStatus = "offline", // Not relevant for search results
                    BestRank = bestRank,
                    Relationship = null,
                    Status = null,
                    InvitationId = null,
                    InGame = false,
                    SpectatingSynergyId = null
                });
            }

            return Ok(new UserSearchResponse
            {
                Status = "success",
                Users = userDtos,
                Count = userDtos.Count
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SearchUsers] Error: {ex.Message}");
            return StatusCode(500, new UserSearchResponse
            {
                Status = "error",
                Users = new(),
                Count = 0
            });
        }
    }

    /// <summary>
    /// GET /synergy/friends/invitations/pending - Get pending invitations
    /// </summary>
    [HttpGet("invitations/pending")]
    public async Task<ActionResult<PendingInvitationsResponse>> GetPendingInvitations([FromQuery] string synergyId)
    {
        try
        {
            using var context = new RR3DbContext();

            var user = await context.Users
                .FirstOrDefaultAsync(u => u.SynergyId == synergyId);

            // An unknown user is answered with HTTP 200 and status "error", unlike the 404 the
            // friends list uses.
            if (user == null)
            {
                return Ok(new PendingInvitationsResponse
                {
                    Status = "error",
                    Invitations = new(),
                    TotalCount = 0,
                    UnreadCount = 0
                });
            }

            // Only incoming requests are listed, newest first: the caller must be the recipient.
            // Requests the caller sent do not appear.
            var invitations = await context.Invitations
                .Include(i => i.FromUser)
                .Where(i => i.ToUserId == user.UserId && i.Status == "pending")
                .OrderByDescending(i => i.CreatedAt)
                .ToListAsync();

            // Sender fields fall back to "" and "Unknown" when FromUser did not load. InvitationId
            // is the id the client passes to the accept endpoint.
            var invitationDtos = invitations.Select(i => new FriendDto
            {
                SynergyId = i.FromUser?.SynergyId ?? "",
                Username = i.FromUser?.Username ?? "Unknown",
                BumpuciId = i.FromUser?.SynergyId,
                OnlineStatus = "offline",
                BestRank = null,
                Relationship = "friend",
                Status = "pending",
                InvitationId = i.InvitationId,
                InGame = false,
                SpectatingSynergyId = null
            }).ToList();

            return Ok(new PendingInvitationsResponse
            {
                Status = "success",
                Invitations = invitationDtos,
                TotalCount = invitationDtos.Count,
                UnreadCount = invitationDtos.Count // All pending are unread
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetPendingInvitations] Error: {ex.Message}");
            return StatusCode(500, new PendingInvitationsResponse
            {
                Status = "error",
                Invitations = new(),
                TotalCount = 0,
                UnreadCount = 0
            });
        }
    }

    /// <summary>
    /// POST /synergy/friends/gift/send - Send a gift to a friend
    /// </summary>
    [HttpPost("gift/send")]
    public async Task<ActionResult<SimpleResponse>> SendGift([FromBody] SendGiftRequest request)
    {
        try
        {
            // The ids come from the JSON body, unlike the other actions, which use query strings.
            // Both are required.
            if (string.IsNullOrEmpty(request.SenderSynergyId) || string.IsNullOrEmpty(request.RecipientSynergyId))
            {
                return BadRequest(new SimpleResponse
                {
                    Status = "error",
                    Message = "Missing sender or recipient Synergy ID"
                });
            }

            using var context = new RR3DbContext();

            var sender = await context.Users.FirstOrDefaultAsync(u => u.SynergyId == request.SenderSynergyId);
            var recipient = await context.Users.FirstOrDefaultAsync(u => u.SynergyId == request.RecipientSynergyId);

            // One 404 message covers a missing sender or a missing recipient.
            if (sender == null || recipient == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "Sender or recipient not found"
                });
            }

            // Verify friendship exists (accepted invitation)
            var friendship = await context.Invitations
                .FirstOrDefaultAsync(i => 
                    i.Status == "accepted" &&
                    ((i.FromUserId == sender.UserId && i.ToUserId == recipient.UserId) ||
                     (i.FromUserId == recipient.UserId && i.ToUserId == sender.UserId)));

            // A gift needs an accepted Invitations row in either direction. A pending request
            // between the users is rejected with 400.
            if (friendship == null)
            {
                return BadRequest(new SimpleResponse
                {
                    Status = "error",
                    Message = "Can only send gifts to friends"
                });
            }

            // Create gift
            var gift = new Gift
            {
                SenderUserId = sender.UserId,
                RecipientUserId = recipient.UserId,
                GiftType = request.GiftType ?? "generic",
                GiftData = request.GiftData,
                Message = request.Message,
                IsClaimed = false,
                CreatedAt = DateTime.UtcNow
            };

            // GiftType defaults to "generic" when the body omits it. GiftData and Message are
            // stored exactly as sent, and the gift starts unclaimed with a UTC timestamp.
            context.Gifts.Add(gift);
            // Saving assigns GiftId, which the response returns in its UserId field.
            await context.SaveChangesAsync();

            Console.WriteLine($"[SendGift] {sender.Username} sent gift to {recipient.Username}");

            return Ok(new SimpleResponse
            {
                Status = "success",
                Message = $"Gift sent to {recipient.Username}",
                UserId = gift.GiftId
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SendGift] Error: {ex.Message}");
            return StatusCode(500, new SimpleResponse
            {
                Status = "error",
                Message = "Failed to send gift"
            });
        }
    }

    /// <summary>
    /// GET /synergy/friends/gifts/pending - Get pending gifts for user
    /// </summary>
    [HttpGet("gifts/pending")]
    public async Task<ActionResult<PendingGiftsResponse>> GetPendingGifts([FromQuery] string synergyId)
    {
        try
        {
            using var context = new RR3DbContext();

            var user = await context.Users.FirstOrDefaultAsync(u => u.SynergyId == synergyId);
            if (user == null)
            {
                // An unknown user gets HTTP 200 with status "error" and no gifts.
                return Ok(new PendingGiftsResponse
                {
                    Status = "error",
                    Gifts = new(),
                    Count = 0
                });
            }

            // Only unclaimed gifts addressed to the caller are listed, newest first. A gift drops
            // out of this list once ClaimGift sets IsClaimed.
            var gifts = await context.Gifts
                .Include(g => g.Sender)
                .Where(g => g.RecipientUserId == user.UserId && !g.IsClaimed)
                .OrderByDescending(g => g.CreatedAt)
                .ToListAsync();

            // Sender fields fall back to "" and "Unknown" when Sender did not load.
            var pendingGifts = gifts.Select(g => new PendingGiftDto
            {
                GiftId = g.GiftId,
                SenderSynergyId = g.Sender?.SynergyId ?? "",
                SenderUsername = g.Sender?.Username ?? "Unknown",
                GiftType = g.GiftType,
                GiftData = g.GiftData,
                Message = g.Message,
                CreatedAt = g.CreatedAt
            }).ToList();

            return Ok(new PendingGiftsResponse
            {
                Status = "success",
                Gifts = pendingGifts,
                Count = pendingGifts.Count
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetPendingGifts] Error: {ex.Message}");
            return StatusCode(500, new PendingGiftsResponse
            {
                Status = "error",
                Gifts = new(),
                Count = 0
            });
        }
    }

    /// <summary>
    /// POST /synergy/friends/gifts/claim - Claim a gift
    /// </summary>
    [HttpPost("gifts/claim")]
    public async Task<ActionResult<ClaimGiftResponse>> ClaimGift([FromQuery] string synergyId, [FromQuery] int giftId)
    {
        try
        {
            using var context = new RR3DbContext();

            var user = await context.Users.FirstOrDefaultAsync(u => u.SynergyId == synergyId);
            if (user == null)
            {
                return NotFound(new ClaimGiftResponse
                {
                    Status = "error",
                    Message = "User not found",
                    Success = false
                });
            }

            // The gift must be addressed to the caller. Another user's gift id is reported as not
            // found, the same as a nonexistent id.
            var gift = await context.Gifts
                .FirstOrDefaultAsync(g => g.GiftId == giftId && g.RecipientUserId == user.UserId);

            if (gift == null)
            {
                return NotFound(new ClaimGiftResponse
                {
                    Status = "error",
                    Message = "Gift not found",
                    Success = false
                });
            }

            // A repeat claim is rejected with 400, but the body still carries GiftData.
            if (gift.IsClaimed)
            {
                return BadRequest(new ClaimGiftResponse
                {
                    Status = "error",
                    Message = "Gift already claimed",
                    Success = false,
                    GiftData = gift.GiftData
                });
            }

            // Mark as claimed
            gift.IsClaimed = true;
            // ClaimedAt is set only here, in UTC. It is written in the same SaveChanges as
            // IsClaimed, so the two never disagree.
            gift.ClaimedAt = DateTime.UtcNow;

            await context.SaveChangesAsync();

            Console.WriteLine($"[ClaimGift] {user.Username} claimed gift {giftId} (type: {gift.GiftType})");

            // This method applies no reward itself. It only returns GiftType and GiftData for the
            // client to act on.
            return Ok(new ClaimGiftResponse
            {
                Status = "success",
                Message = "Gift claimed successfully",
                Success = true,
                GiftType = gift.GiftType,
                GiftData = gift.GiftData
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ClaimGift] Error: {ex.Message}");
            return StatusCode(500, new ClaimGiftResponse
            {
                Status = "error",
                Message = "Failed to claim gift",
                Success = false
            });
        }
    }

    /// <summary>
    /// GET /synergy/clubs/list - Get list of all clubs
    /// </summary>
    [HttpGet("/synergy/clubs/list")]
    public async Task<ActionResult<ClubsListResponse>> GetClubsList(
        [FromQuery] bool publicOnly = true,
        [FromQuery] bool recruitingOnly = false,
        [FromQuery] int limit = 50)
    {
        try
        {
            using var context = new RR3DbContext();

            var query = context.Clubs.AsQueryable();

            // publicOnly defaults to true, so private clubs are hidden unless the caller passes
            // false.
            if (publicOnly)
            {
                query = query.Where(c => c.IsPublic);
            }

            if (recruitingOnly)
            {
                // recruitingOnly keeps clubs whose IsOpen flag is set, the same flag JoinClub uses
                // for instant approval.
                query = query.Where(c => c.IsOpen);
            }

            // Sorting is by TrophyMedal descending, with ties broken by RecordsSetInClub
            // descending. limit is applied after the filters and the sort, so it keeps the top
            // clubs.
            var clubs = await query
                .OrderByDescending(c => c.TrophyMedal)
                .ThenByDescending(c => c.RecordsSetInClub)
                .Take(limit)
                .ToListAsync();

            // Get leaders info and member counts
            var clubsList = new List<ClubInfo>();
            foreach (var club in clubs)
            {
                // Each club costs two more queries: the leader, matched on Users.Id, and the
                // member count. A missing leader shows as "Unknown".
                var leader = await context.Users
                    .FirstOrDefaultAsync(u => u.Id == club.LeaderId);

                // Only approved members are counted, which is the same rule JoinClub applies when
                // it checks capacity.
                var memberCount = await context.ClubMembers
                    .CountAsync(m => m.ClubId == club.ClubId && m.MemberStatus == "approved");

                clubsList.Add(new ClubInfo
                {
                    ClubId = club.ClubId,
                    ClubName = club.ClubName,
                    Description = club.Description,
                    LeaderId = club.LeaderId,
                    LeaderName = leader?.Username ?? "Unknown",
                    MemberCount = memberCount,
                    MaxMembers = club.MaxMembers,
                    TrophyMedal = club.TrophyMedal,
                    IsOpen = club.IsOpen,
                    CreatedAt = club.CreatedAt
                });
            }

            return Ok(new ClubsListResponse
            {
                Status = "success",
                Clubs = clubsList,
                Count = clubsList.Count
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetClubsList] Error: {ex.Message}");
            return StatusCode(500, new ClubsListResponse
            {
                Status = "error",
                Clubs = new(),
                Count = 0
            });
        }
    }

    /// <summary>
    /// POST /synergy/clubs/join - Join a club (with immediate acceptance if open)
    /// </summary>
    [HttpPost("/synergy/clubs/join")]
    public async Task<ActionResult<SimpleResponse>> JoinClub(
        [FromQuery] string synergyId,
        [FromQuery] int clubId)
    {
        try
        {
            using var context = new RR3DbContext();

            var user = await context.Users.FirstOrDefaultAsync(u => u.SynergyId == synergyId);
            if (user == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "User not found"
                });
            }

            var club = await context.Clubs.FirstOrDefaultAsync(c => c.ClubId == clubId);
            if (club == null)
            {
                return NotFound(new SimpleResponse
                {
                    Status = "error",
                    Message = "Club not found"
                });
            }

            // Check if already a member
            var existingMembership = await context.ClubMembers
                .FirstOrDefaultAsync(m => m.ClubId == clubId && m.UserId == user.UserId);

            // An existing approved membership and a pending application each get their own 400
            // message.
            if (existingMembership != null)
            {
                if (existingMembership.MemberStatus == "approved")
                {
                    return BadRequest(new SimpleResponse
                    {
                        Status = "error",
                        Message = "You are already a member of this club"
                    });
                }
                else if (existingMembership.MemberStatus == "pending")
                {
                    return BadRequest(new SimpleResponse
                    {
                        Status = "error",
                        Message = "You already have a pending application to this club"
                    });
                }
            }

            // Check club capacity
            var currentMemberCount = await context.ClubMembers
                .CountAsync(m => m.ClubId == clubId && m.MemberStatus == "approved");

            // Capacity counts approved members only, so pending applications take no slot. For
            // example, with MaxMembers 20, 20 approved members rejects the request and 19 lets it
            // through. The check also applies to closed clubs, before they record a pending
            // application.
            if (currentMemberCount >= club.MaxMembers)
            {
                return BadRequest(new SimpleResponse
                {
                    Status = "error",
                    Message = "Club is at maximum capacity"
                });
            }

            // Create membership
            var membership = new ClubMember
            {
                ClubId = clubId,
                UserId = user.UserId,
                Role = "member",
                JoinedAt = DateTime.UtcNow,
                MemberStatus = club.IsOpen ? "approved" : "pending"
            };

            // An open club approves at once and a closed one leaves the row pending. The role is
            // always "member", and JoinedAt is stamped at request time in both cases.
            context.ClubMembers.Add(membership);
            await context.SaveChangesAsync();

            // The same IsOpen flag that chose the status chooses the wording, so the message
            // matches the stored state.
            var statusMessage = club.IsOpen ? "successfully joined" : "applied to join";
            Console.WriteLine($"[JoinClub] {user.Username} {statusMessage} club '{club.ClubName}'");

            return Ok(new SimpleResponse
            {
                Status = "success",
                Message = $"You have {statusMessage} the club!"
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[JoinClub] Error: {ex.Message}");
            return StatusCode(500, new SimpleResponse
            {
                Status = "error",
                Message = "Failed to join club"
            });
        }
    }

    /// <summary>
    /// GET /synergy/clubs/{clubId}/members - Get list of club members
    /// </summary>
    [HttpGet("/synergy/clubs/{clubId}/members")]
    public async Task<ActionResult<ClubMembersResponse>> GetClubMembers(int clubId)
    {
        try
        {
            using var context = new RR3DbContext();

            var club = await context.Clubs.FirstOrDefaultAsync(c => c.ClubId == clubId);
            // An unknown club gets 404 with an empty list.
            if (club == null)
            {
                return NotFound(new ClubMembersResponse
                {
                    Status = "error",
                    Members = new(),
                    Count = 0
                });
            }

            // Get approved members only
            var members = await context.ClubMembers
                .Include(m => m.User)
                .Where(m => m.ClubId == clubId && m.MemberStatus == "approved")
                .OrderBy(m => m.Role == "leader" ? 0 : m.Role == "co-leader" ? 1 : 2)
                .ThenByDescending(m => m.ContributionPoints)
                .ToListAsync();

            // The query orders the leader first, then co-leaders, then everyone else, each group
            // by ContributionPoints descending. The mapping keeps that order. User fields fall
            // back to "Unknown" and "".
            var membersList = members.Select(m => new ClubMemberInfo
            {
                UserId = m.UserId,
                Username = m.User?.Username ?? "Unknown",
                SynergyId = m.User?.SynergyId ?? "",
                Role = m.Role,
                JoinedAt = m.JoinedAt,
                RecordsSet = m.RecordsSet,
                ContributionPoints = m.ContributionPoints
            }).ToList();

            return Ok(new ClubMembersResponse
            {
                Status = "success",
                Members = membersList,
                Count = membersList.Count
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GetClubMembers] Error: {ex.Message}");
            return StatusCode(500, new ClubMembersResponse
            {
                Status = "error",
                Members = new(),
                Count = 0
            });
        }
    }
}
