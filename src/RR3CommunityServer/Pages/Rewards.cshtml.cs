/*
 * Admin dashboard for daily rewards and time trials. The GET handler computes four counters and
 * loads all trials plus the 50 newest reward claims. Three post handlers add, toggle or delete a
 * trial and redirect back, so the dashboard is recomputed after each change.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Pages;

[Authorize]
public class RewardsModel : PageModel
{
    public int TodaysClaims { get; set; }
    public int ActiveTimeTrials { get; set; }
    public int TotalGoldDistributed { get; set; }
    public int TrialCompletions { get; set; }

    public List<TimeTrial> TimeTrials { get; set; } = [];
    public List<DailyReward> RecentRewards { get; set; } = [];

    public async Task OnGetAsync()
    {
        await using var db = new GameDbContext();

        var today = DateTime.Today;
        // Compares each claim's calendar date with the server's local today, so a claim made at
        // 23:59 yesterday is not counted.
        TodaysClaims = await db.DailyRewards.CountAsync(r => r.ClaimedAt.Date == today);
        ActiveTimeTrials = await db.TimeTrials.CountAsync(t => t.IsActive);
        // Sums GoldAmount across every claim ever recorded, not only today's.
        TotalGoldDistributed = await db.DailyRewards.SumAsync(r => r.GoldAmount);
        TrialCompletions = await db.TimeTrialSubmissions.CountAsync();

        TimeTrials = await db.TimeTrials.OrderByDescending(t => t.CreatedAt).ToListAsync();
        RecentRewards = await db.DailyRewards.OrderByDescending(r => r.ClaimedAt).Take(50).ToListAsync();
    }

    /// <summary>
    /// Form fields are bound by name. targetTime arrives as seconds and is stored as a TimeSpan, so
    /// 83.5 becomes 1 minute 23.5 seconds. IsActive is not set here, so the new trial keeps the
    /// model's default.
    /// </summary>
    public async Task<IActionResult> OnPostAddTrialAsync(string name, string trackName, string carName,
        DateTime startDate, DateTime endDate, double targetTime, int goldReward, int cashReward)
    {
        await using var db = new GameDbContext();

        db.TimeTrials.Add(new TimeTrial
        {
            Name = name,
            TrackName = trackName,
            CarName = carName,
            StartDate = startDate,
            EndDate = endDate,
            TargetTime = TimeSpan.FromSeconds(targetTime),
            GoldReward = goldReward,
            CashReward = cashReward
        });

        await db.SaveChangesAsync();
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleTrialAsync(int trialId)
    {
        await using var db = new GameDbContext();
        var trial = await db.TimeTrials.FirstOrDefaultAsync(t => t.Id == trialId);

        if (trial is not null)
        {
            // Flips the flag in both directions, so the same post both pauses and resumes a trial.
            trial.IsActive = !trial.IsActive;
            await db.SaveChangesAsync();
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteTrialAsync(int trialId)
    {
        await using var db = new GameDbContext();
        var trial = await db.TimeTrials.FirstOrDefaultAsync(t => t.Id == trialId);

        if (trial is not null)
        {
            db.TimeTrials.Remove(trial);
            await db.SaveChangesAsync();
        }

        return RedirectToPage();
    }
}
