using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Services;

/// <summary>
/// Checks account passwords against their BCrypt hashes. The first account made is the admin,
/// as the Register page tells its maker.
/// </summary>
public class AccountAuthenticationService(GameDbContext db)
{
    public async Task<Account?> AuthenticateAsync(string username, string password)
    {
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Username == username);
        if (account is null || !BCrypt.Net.BCrypt.Verify(password, account.PasswordHash))
        {
            return null;
        }

        account.IsAdmin = !await db.Accounts.AnyAsync(a => a.Id < account.Id);
        return account;
    }
}
