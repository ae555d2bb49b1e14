/*
 * Admin view of game sessions that loads all sessions newest first and splits them in memory by
 * the model's IsValid flag. Its handlers delete one session or purge those past expiry, and each
 * redirects back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Pages;

[Authorize]
public class SessionsModel : PageModel
{
    public List<Session> AllSessions { get; set; } = [];
    public List<Session> ActiveSessions { get; set; } = [];
    public List<Session> ExpiredSessions { get; set; } = [];

    public async Task OnGetAsync()
    {
        await using var db = new GameDbContext();
        AllSessions = await db.Sessions
            .OrderByDescending(s => s.Created)
            .ToListAsync();

        ActiveSessions = AllSessions.Where(s => s.IsValid).ToList();
        ExpiredSessions = AllSessions.Where(s => !s.IsValid).ToList();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int sessionId)
    {
        await using var db = new GameDbContext();
        // Looks the session up by SessionId.
        var session = await db.Sessions.FirstOrDefaultAsync(s => s.SessionId == sessionId);
        
        if (session is not null)
        {
            db.Sessions.Remove(session);
            await db.SaveChangesAsync();
        }
        
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCleanupExpiredAsync()
    {
        await using var db = new GameDbContext();
        // Expiry is compared with UTC now and is inclusive, so a session whose Expires equals the
        // current instant counts as expired. This test is separate from the IsValid split used on
        // the GET side.
        var expired = await db.Sessions.Where(s => s.Expires <= DateTime.UtcNow).ToListAsync();
        
        if (expired.Count > 0)
        {
            db.Sessions.RemoveRange(expired);
            await db.SaveChangesAsync();
        }
        
        return RedirectToPage();
    }
}
