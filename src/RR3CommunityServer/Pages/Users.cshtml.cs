/*
 * Admin list of game users, capped at 100 rows, with a case-insensitive substring search over
 * Steam handle, Steam id and Epic handle. A delete handler removes one user by Id and redirects
 * back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Pages;

[Authorize]
public class UsersModel : PageModel
{
    public List<User> Users { get; set; } = [];
    public string SearchQuery { get; set; } = "";

    public async Task OnGetAsync(string search)
    {
        SearchQuery = search ?? "";
        
        await using var db = new GameDbContext();
        var query = db.Users.AsQueryable();

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            var searchLower = SearchQuery.ToLower();
            // Null fields are skipped, so a user matches if any non-null one contains the lowered
            // query.
            query = query.Where(u => (u.SteamHandle != null && u.SteamHandle.ToLower().Contains(searchLower)) ||
                                      (u.SteamId != null && u.SteamId.ToLower().Contains(searchLower)) ||
                                      (u.EpicHandle != null && u.EpicHandle.ToLower().Contains(searchLower)));
        }

        Users = await query
            .OrderByDescending(u => u.LastLoginTime ?? u.DateTimeSpentPlaying)
            .Take(100)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int userId)
    {
        await using var db = new GameDbContext();
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId);
        
        if (user is not null)
        {
            db.Users.Remove(user);
            await db.SaveChangesAsync();
        }
        
        return RedirectToPage();
    }
}
