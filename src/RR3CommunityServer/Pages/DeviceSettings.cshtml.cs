/*
 * Admin page that lists every stored per-device settings row and lets an operator create, update
 * or delete one keyed by device id. Each handler opens its own GameDbContext, and both post
 * handlers finish with a redirect back to the page, so the list is reloaded by a fresh GET after
 * every change.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Pages;

[Authorize]
public class DeviceSettingsModel : PageModel
{
    public List<UserSettings> DeviceSettings { get; set; } = [];
    public string CurrentServerUrl { get; set; } = "";

    public async Task OnGetAsync()
    {
        await using var db = new GameDbContext();
        DeviceSettings = await db.UserSettings.ToListAsync();
        
        // Host includes the port but not the scheme, for example "localhost:5000".
        CurrentServerUrl = Request.Host.ToString();
    }

    /// <summary>
    /// Upsert by device id: a missing row is added and an existing one is overwritten. In both
    /// branches a null mode falls back to "CommunityServer" and a null URL falls back to an empty
    /// string.
    /// </summary>
    public async Task<IActionResult> OnPostAddOrUpdateAsync(string deviceId, string mode, string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return RedirectToPage();
        }

        await using var db = new GameDbContext();
        var settings = await db.UserSettings.FirstOrDefaultAsync(s => s.DeviceId == deviceId);
        
        if (settings is null)
        {
            settings = new UserSettings 
            { 
                DeviceId = deviceId,
                Mode = mode ?? "CommunityServer",
                ServerUrl = serverUrl ?? ""
            };
            db.UserSettings.Add(settings);
        }
        else
        {
            settings.Mode = mode ?? "CommunityServer";
            settings.ServerUrl = serverUrl ?? "";
        }

        await db.SaveChangesAsync();
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(string deviceId)
    {
        await using var db = new GameDbContext();
        var settings = await db.UserSettings.FirstOrDefaultAsync(s => s.DeviceId == deviceId);
        
        if (settings is not null)
        {
            db.UserSettings.Remove(settings);
            await db.SaveChangesAsync();
        }
        
        return RedirectToPage();
    }
}
