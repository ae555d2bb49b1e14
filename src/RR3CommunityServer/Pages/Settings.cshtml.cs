/*
 * Admin settings page that reports host and runtime details, process uptime and memory, and row
 * counts for four tables. It also offers a reset handler that deletes every row of five entity
 * sets. Each handler opens its own GameDbContext.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Pages;

[Authorize]
public class SettingsModel : PageModel
{
    public string ServerUrl { get; set; } = "";
    public string Platform { get; set; } = "";
    public string DotNetVersion { get; set; } = "";
    public string AspNetVersion { get; set; } = "";
    public string Uptime { get; set; } = "";
    public int ProcessId { get; set; }
    public long MemoryUsage { get; set; }
    public DatabaseStats DbStats { get; set; } = new();

    public async Task OnGetAsync()
    {
        ServerUrl = $"{Request.Scheme}://{Request.Host}";
        Platform = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        DotNetVersion = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        // Reads the version of the assembly that defines WebApplication; if either step yields
        // null, the text is "Unknown".
        AspNetVersion = System.Reflection.Assembly.GetAssembly(typeof(Microsoft.AspNetCore.Builder.WebApplication))?
            .GetName().Version?.ToString() ?? "Unknown";
        
        var process = Process.GetCurrentProcess();
        // The format prints days, then hh:mm:ss, so 1 day, 2 h, 3 min and 4 s becomes
        // "1.02:03:04".
        Uptime = (DateTime.Now - process.StartTime).ToString(@"d\.hh\:mm\:ss");
        ProcessId = process.Id;
        // Working set of the process, in bytes.
        MemoryUsage = process.WorkingSet64;

        await using var db = new GameDbContext();
        DbStats.Users = await db.Users.CountAsync();
        DbStats.Devices = await db.UserDevices.CountAsync();
        DbStats.Sessions = await db.Sessions.CountAsync();
        DbStats.Purchases = await db.Purchases.CountAsync();
    }

    /// <summary>
    /// Each RemoveRange loads its whole set and marks every row deleted, and the single
    /// SaveChangesAsync then issues all the deletes. Accounts, UserSettings, TimeTrials and
    /// DailyRewards are left as they are.
    /// </summary>
    public async Task<IActionResult> OnPostResetDatabaseAsync()
    {
        await using var db = new GameDbContext();
        
        // Delete all data from all tables
        db.Users.RemoveRange(db.Users);
        db.UserDevices.RemoveRange(db.UserDevices);
        db.Sessions.RemoveRange(db.Sessions);
        db.Purchases.RemoveRange(db.Purchases);
        db.TimeTrialSubmissions.RemoveRange(db.TimeTrialSubmissions);
        
        await db.SaveChangesAsync();
        
        return RedirectToPage();
    }
}

public class DatabaseStats
{
    public int Users { get; set; }
    public int Devices { get; set; }
    public int Sessions { get; set; }
    public int Purchases { get; set; }
}
