/*
 * Admin sign-in that checks the posted username and password through AccountAuthenticationService.
 * Only when the returned account has IsAdmin set does it issue a cookie-scheme principal carrying
 * name, Administrator role, UserId and IsAdmin claims. Failures stay on the page with an
 * ErrorMessage, and success redirects to /Index.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using RR3CommunityServer.Services;

namespace RR3CommunityServer.Pages;

public class LoginModel : PageModel
{
    [BindProperty]
    public string Username { get; set; } = "";
    
    [BindProperty]
    public string Password { get; set; } = "";
    
    public string? ErrorMessage { get; set; }
    
    public void OnGet()
    {
    }
    
    public async Task<IActionResult> OnPostAsync()
    {
        // Blank or whitespace-only input is rejected before the service is resolved, so no lookup
        // runs for an empty form.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Username and password are required";
            return Page();
        }
        
        var authService = HttpContext.RequestServices.GetRequiredService<AccountAuthenticationService>();
        var user = await authService.AuthenticateAsync(Username, Password);
        
        // A valid non-admin account gets the same message as wrong credentials, so the page does
        // not show which case applied.
        if (user == null || !user.IsAdmin)
        {
            ErrorMessage = "Invalid admin credentials";
            return Page();
        }
        
        // Create claims
        var claims = new[]
        {
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, "Administrator"),
            new Claim("UserId", user.Id.ToString()),
            new Claim("IsAdmin", "true")
        };
        
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        var principal = new ClaimsPrincipal(identity);
        
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
        
        return RedirectToPage("/Index");
    }
}
