/*
 * Self-service sign-up that creates a game User, its starting UserStats and a login Account linked
 * to that user, in that order. Validation stops on a blank username or password, a mismatched
 * confirmation, or an exact username match already in Accounts. The page is re-rendered with a
 * success message rather than redirected. The message differs when no account existed before.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;
using RR3CommunityServer.Services;

namespace RR3CommunityServer.Pages;

public class RegisterModel : PageModel
{
    [BindProperty]
    public string Username { get; set; } = "";
    
    [BindProperty]
    public string Email { get; set; } = "";
    
    [BindProperty]
    public string Password { get; set; } = "";
    
    [BindProperty]
    public string ConfirmPassword { get; set; } = "";
    
    public string? ErrorMessage { get; set; }
    public string? SuccessMessage { get; set; }
    
    public void OnGet()
    {
    }
    
    public async Task<IActionResult> OnPostAsync()
    {
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Username and password are required";
            return Page();
        }
        
        if (Password != ConfirmPassword)
        {
            ErrorMessage = "Passwords do not match";
            return Page();
        }
        
        await using var db = new GameDbContext();
        var existingAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Username == Username);

        if (existingAccount != null)
        {
            ErrorMessage = "Username already exists";
            return Page();
        }

        // Check if this is the first account (initial setup)
        var isFirstAccount = !await db.Accounts.AnyAsync();

        // Create user
        var user = new User
        {
            MinutesPlayed = 0,
            DateTimeSpentPlaying = DateTime.Now,
            InRace = false,
            InChallenge = false
        };
        
        db.Users.Add(user);
        await db.SaveChangesAsync(); // Save user first to get UserId
        
        // Initialize user stats
        var userStats = new UserStats
        {
            UserId = user.Id,
            Coins = 5000,
            RaceCash = 250000,
            Gold = 1000
        };
        // Stats are saved before the account, so the account row is only created once the user and
        // stats rows exist.
        db.UserStats.Add(userStats);
        await db.SaveChangesAsync();
        
        // Create account
        var passwordHash = BCrypt.Net.BCrypt.HashPassword(Password);
        // The BCrypt hash carries its own salt, and only the hash is stored on the account.
        var account = new Account
        {
            Username = Username,
            Email = Email ?? "",
            PasswordHash = passwordHash,
            CreatedAt = DateTime.Now,
            EmailVerified = false,
            IsActive = true,
            UserId = user.Id
        };

        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        
        // isFirstAccount only changes the wording here; nothing in this handler marks the account
        // as admin.
        if (isFirstAccount)
        {
            SuccessMessage = "Admin account created successfully! You can now login and manage the server.";
        }
        else
        {
            SuccessMessage = "Account created successfully!";
        }
        
        return Page();
    }
}
