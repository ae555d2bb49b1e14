/*
 * Builds and runs the ASP.NET Core host with controllers, Razor Pages, cookie sign-in and the
 * database services. It loads Config and makes sure the database exists. It then adds a request
 * step that attaches the database, and the user named by SynergyID, before routing.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;
using RR3CommunityServer.Services;

// DateTimes of every Kind are stored as timestamp without time zone.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddRazorPages();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.LoginPath = "/Login");
builder.Services.AddHttpContextAccessor();
builder.Services.AddDbContext<GameDbContext>();
builder.Services.AddScoped<ICommunityServerDatabase, CommunityServerDatabase>();
builder.Services.AddScoped<AccountAuthenticationService>();

var app = builder.Build();
Config.Load(app.Configuration);
DatabaseContext.Accessor = app.Services.GetRequiredService<IHttpContextAccessor>();
// This context is built outside any request scope. EnsureCreated creates the schema only when the
// database is missing and leaves an existing database as it is.
using (var db = new GameDbContext())
{
    db.Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();

// The Synergy request step: the database for every request, and the user that the SynergyID
// header names, whose session is kept valid.
app.Use(async (context, next) =>
{
    context.Items["Database"] = context.RequestServices.GetRequiredService<ICommunityServerDatabase>();
    // Surrounding quotes are stripped, so a quoted id and a bare id find the same user. A missing
    // header gives an empty string, which skips the lookup.
    var synergyId = context.Request.Headers["SynergyID"].ToString().Trim('"');
    if (synergyId.Length > 0)
    {
        var db = context.RequestServices.GetRequiredService<GameDbContext>();
        var user = await db.Users.FirstOrDefaultAsync(u => u.SynergyId == synergyId);
        if (user is not null)
        {
            context.Items["SynergyUser"] = user;
            // A session is added only when no unexpired one exists, so repeated requests from one
            // player keep a single session.
            if (!await db.Sessions.AnyAsync(s => s.UserId == user.Id && s.Expires > DateTime.UtcNow))
            {
                db.Sessions.Add(new Session { UserId = user.Id, Created = DateTime.UtcNow, Expires = DateTime.UtcNow.AddDays(1) });
                await db.SaveChangesAsync();
            }
        }
    }
    await next();
});

app.MapControllers();
app.MapRazorPages();
app.Run();
