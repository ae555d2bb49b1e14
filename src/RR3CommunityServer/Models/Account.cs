using System.ComponentModel.DataAnnotations.Schema;
using RR3CommunityServer.Data;

namespace RR3CommunityServer.Models;

/// <summary>
/// A login identity, kept apart from the game User profile it links to.
/// </summary>
public class Account
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>
    /// Local time, matching the value set at registration.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastLoginAt { get; set; }
    public bool IsActive { get; set; } = true;
    public bool EmailVerified { get; set; }
    public string? EmailVerificationToken { get; set; }
    public string? PasswordResetToken { get; set; }
    public DateTime? PasswordResetExpiry { get; set; }

    /// <summary>
    /// Set by sign-in: true for the first account made.
    /// </summary>
    [NotMapped]
    public bool IsAdmin { get; set; }

    // Link to game user profile for loading game data
    public int? UserId { get; set; }
    public User? User { get; set; }

    // Linked devices
    public List<DeviceAccount> LinkedDevices { get; set; } = [];
}
