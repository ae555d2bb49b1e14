/*
 * Defines the server's Entity Framework model over PostgreSQL, with lowercase naming so that
 * tables and columns match hand-written SQL. Each instance configures itself in OnConfiguring, so
 * other code can make short-lived contexts with new GameDbContext() and no injected options.
 * OnModelCreating fixes column defaults, table and column names, delete rules and seeded catalogue
 * rows. Two helpers rank a trial's records and turn a SynergyId into a user id, creating the user
 * when needed.
 */
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Data;

/// <summary>
/// The one EF model of the server's PostgreSQL database. Every name is lowercase, so the
/// unquoted names of the raw SQL find the same tables and columns.
/// </summary>
public class GameDbContext : DbContext
{
    /// <summary>
    /// Without ToTable, each table takes its DbSet property's name in lowercase, so UserDevices
    /// stores DeviceAccount rows in userdevices.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<UserStats> UserStats => Set<UserStats>();
    public DbSet<DeviceAccount> UserDevices => Set<DeviceAccount>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<UserSettings> UserSettings => Set<UserSettings>();
    public DbSet<DailyReward> DailyRewards => Set<DailyReward>();
    public DbSet<TimeTrial> TimeTrials => Set<TimeTrial>();
    public DbSet<TimeTrialResult> TimeTrialSubmissions => Set<TimeTrialResult>();
    public DbSet<PlayerProfile> PlayerProfiles => Set<PlayerProfile>();
    public DbSet<Invitation> Invitations => Set<Invitation>();
    public DbSet<Gift> Gifts => Set<Gift>();
    public DbSet<Club> Clubs => Set<Club>();
    public DbSet<ClubMember> ClubMembers => Set<ClubMember>();
    public DbSet<Record> Records => Set<Record>();
    public DbSet<CareerTrial> CareerTrials => Set<CareerTrial>();
    public DbSet<MatchmakingQueue> MatchmakingQueue => Set<MatchmakingQueue>();
    public DbSet<RaceSession> RaceSessions => Set<RaceSession>();
    public DbSet<RaceParticipant> RaceParticipants => Set<RaceParticipant>();
    public DbSet<GhostData> GhostData => Set<GhostData>();
    public DbSet<CompetitiveRating> CompetitiveRatings => Set<CompetitiveRating>();
    public DbSet<UserNotification> Notifications => Set<UserNotification>();
    public DbSet<CatalogCategory> CatalogCategories => Set<CatalogCategory>();
    public DbSet<CatalogItem> CatalogItems => Set<CatalogItem>();

    /// <summary>
    /// Runs for every instance, including RR3DbContext, so all contexts share the connection string
    /// from Config.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder.UseNpgsql(Config.ConnectionString).UseLowerCaseNamingConvention();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The device API inserts users with only DeviceId and Username.
        modelBuilder.Entity<User>(user =>
        {
            // These database defaults fill rows inserted without the columns, so such users still
            // get a start time, zero minutes and both flags false.
            user.Property(u => u.DateTimeSpentPlaying).HasDefaultValueSql("CURRENT_TIMESTAMP");
            user.Property(u => u.MinutesPlayed).HasDefaultValue(0);
            user.Property(u => u.InRace).HasDefaultValue(false);
            user.Property(u => u.InChallenge).HasDefaultValue(false);
        });
        // Deleting a user keeps its accounts and sets their user reference to null.
        modelBuilder.Entity<Account>().HasOne(a => a.User).WithMany().OnDelete(DeleteBehavior.SetNull);
        // Maps GoldAmount onto the goldreward column.
        modelBuilder.Entity<DailyReward>().Property(r => r.GoldAmount).HasColumnName("goldreward");
        // TargetTime is stored as a double of total seconds: 1:30 becomes 90 and reads back as 90
        // seconds.
        modelBuilder.Entity<TimeTrial>().Property(t => t.TargetTime)
            .HasConversion(time => time.TotalSeconds, seconds => TimeSpan.FromSeconds(seconds));
        // Explicit names replace the DbSet-based ones, so TimeTrialSubmissions lives in
        // timetrialresults and PlayerProfiles in playerprofile.
        modelBuilder.Entity<TimeTrialResult>().ToTable("timetrialresults");
        modelBuilder.Entity<PlayerProfile>().ToTable("playerprofile");
        // HostUserId is the host's foreign key, and User has no matching collection.
        modelBuilder.Entity<RaceSession>().HasOne(s => s.Host).WithMany().HasForeignKey(s => s.HostUserId);
        // Deleting a race session keeps its queue entries with a null Session, which
        // JoinMatchmakingQueueAsync treats as no active match.
        modelBuilder.Entity<MatchmakingQueue>().HasOne(q => q.Session).WithMany().OnDelete(DeleteBehavior.SetNull);

        // Seed rows with fixed ids; each CatalogItem's CategoryId points at one of these ids.
        modelBuilder.Entity<CatalogCategory>().HasData(
            new CatalogCategory { Id = 1, Name = "Cars", IconUrl = "/synergy/content/download/textures/icon_cars" },
            new CatalogCategory { Id = 2, Name = "Tracks", IconUrl = "/synergy/content/download/textures/icon_tracks" });
        modelBuilder.Entity<CatalogItem>().HasData(
            new CatalogItem { Id = 1, CategoryId = 1, Name = "car_starter", Type = "cars", Price = 0 },
            new CatalogItem { Id = 2, CategoryId = 1, Name = "car_sport", Type = "cars", Price = 250 },
            new CatalogItem { Id = 3, CategoryId = 2, Name = "track_circuit", Type = "tracks", Price = 100 });
    }

    /// <summary>
    /// Ranks a trial's records by Time, fastest first, and returns them in that order.
    /// </summary>
    public async Task<List<Record>> RankRecordsAsync(int trialId)
    {
        // Ranks start at 1 in Time order, and ties get consecutive ranks in the order the database
        // returns them. Times 62.1, 59.8 and 60.4 get ranks 3, 1 and 2.
        var records = await Records.Where(r => r.TrialId == trialId).OrderBy(r => r.Time).ToListAsync();
        for (var i = 0; i < records.Count; i++)
        {
            records[i].Rank = i + 1;
        }
        // The records are tracked, so this save writes every new Rank. A trial with no records
        // saves nothing and returns an empty list.
        await SaveChangesAsync();
        return records;
    }

    /// <summary>
    /// The id of the user with this SynergyId, made on first use; 0 for an empty id.
    /// </summary>
    public static async Task<int> GetOrCreateUserIdAsync(string? synergyId)
    {
        // Null, empty and whitespace ids return 0 without opening a context.
        if (string.IsNullOrWhiteSpace(synergyId))
        {
            return 0;
        }

        await using var db = new GameDbContext();
        var user = await db.Users.FirstOrDefaultAsync(u => u.SynergyId == synergyId);
        if (user is null)
        {
            // A new user starts with the SynergyId as its Username, and the model's defaults fill
            // the other columns.
            user = new User { SynergyId = synergyId, Username = synergyId };
            db.Users.Add(user);
            await db.SaveChangesAsync();
        }
        return user.Id;
    }
}

/// <summary>
/// The friends, clubs and leaderboards code's name for the same model.
/// </summary>
public class RR3DbContext : GameDbContext;
