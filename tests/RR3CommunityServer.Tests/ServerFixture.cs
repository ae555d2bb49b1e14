/*
 * Hosts the real server in memory with xUnit and gives every test class the same instance through
 * the server collection. Before the server starts, all its data, extracted and packed folders are
 * moved into a new temporary directory. Initialisation registers an admin account and logs it in,
 * so the Admin client carries an authenticated cookie. Helpers make game clients that identify a
 * player with the SynergyID header, create new players, open a database context, and submit
 * antiforgery-protected Razor forms.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using RR3CommunityServer.Data;

namespace RR3CommunityServer.Tests;

/// <summary>
/// Because xUnit does not run tests in one collection in parallel, all test classes share this one
/// server and its database one test at a time.
/// </summary>
public class ServerFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("rr3-test").FullName;
    public string DataFolder => Path.Combine(Root, "data");
    public string ExtractedFolder => Path.Combine(Root, "extracted");
    public string PackedFolder => Path.Combine(Root, "packed");
    public HttpClient Admin { get; private set; } = null!;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(Root);
        builder.UseSetting("Config:DataFolder", DataFolder);
        builder.UseSetting("Config:ExtractedFolder", ExtractedFolder);
        builder.UseSetting("Config:PackedFolder", PackedFolder);
        // The path to the asset utility stub climbs from the test output directory back to the
        // repository root, so it depends on the build output layout.
        builder.UseSetting("Config:AssetUtilPath", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/xapklbnkutil")));
        // The mod folders for cars, tracks and content also go under the temporary root, so tests
        // never touch real mod directories.
        foreach (var folder in new[] { "Cars", "Tracks", "Content" })
        {
            builder.UseSetting($"Config:{folder}Folder", Path.Combine(Root, "mods", folder));
        }
    }

    public async Task InitializeAsync()
    {
        // The data folder is created before the first client is made, which is when the host
        // starts.
        Directory.CreateDirectory(DataFolder);
        Admin = Browser();
        // Register has to run before Login, because Login needs the account to exist. Both go
        // through PostFormAsync so the antiforgery token and cookie are included.
        await PostFormAsync(Admin, "/Register", new() { ["Username"] = "admin", ["Password"] = "secret", ["ConfirmPassword"] = "secret" });
        await PostFormAsync(Admin, "/Login", new() { ["Username"] = "admin", ["Password"] = "secret" });
    }

    /// <summary>
    /// This is implemented explicitly because the factory already has its own DisposeAsync, which
    /// returns a ValueTask, while IAsyncLifetime needs one that returns a Task.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Cookies are kept so the login session and the antiforgery cookie carry across requests.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = true, HandleCookies = true });

    public HttpClient Game(string? synergyId = null)
    {
        var client = CreateClient();
        if (synergyId != null)
        {
            // The header value is wrapped in double quotes, so the id is sent in quoted form.
            client.DefaultRequestHeaders.Add("SynergyID", $"\"{synergyId}\"");
        }
        return client;
    }

    public async Task<string> NewPlayerAsync(string name = "player")
    {
        // The id is the name plus GUID hex, cut to 20 characters: with the default name "player"
        // that is 6 letters followed by 14 hex characters.
        var synergyId = $"{name}{Guid.NewGuid():N}"[..20];
        (await Game().GetAsync($"/synergy/progression/player/{synergyId}")).EnsureSuccessStatusCode();
        return synergyId;
    }

    public static GameDbContext Database() => new();

    public static async Task<string> PostFormAsync(HttpClient client, string path, Dictionary<string, string> form)
    {
        // The token is read from the page without its query string, so a handler URL such as
        // /Rewards?handler=AddTrial gets its token from /Rewards.
        var page = await client.GetStringAsync(path.Split('?')[0]);
        // The regex finds the hidden antiforgery input; if nothing matches, the token is an empty
        // string and the post that follows would not pass validation.
        form["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync(path, new FormUrlEncodedContent(form));
        // Any non-success status ends the calling test right here instead of at a later assertion.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
