/*
 * Config.Load copies configured values onto Config's static properties, creates the mod folders,
 * then builds the SqlDatabase stored in App.Database, so Load must run before any raw SQL call.
 * SqlDatabase rewrites a leading SELECT TOP, binds its arguments by position, and copies each
 * result row into a DataRow keyed by column name without regard to case. DatabaseContext takes the
 * EF context from the current request's services, so it needs Accessor set and a live HTTP
 * request.
 */
using System.Text.RegularExpressions;
using Npgsql;

namespace RR3CommunityServer;

/// <summary>
/// Process-wide handles that the controllers reach without dependency injection.
/// </summary>
public static class App
{
    /// <summary>
    /// Raw SQL over the same PostgreSQL database as the EF model; set at start.
    /// </summary>
    public static SqlDatabase Database { get; set; } = null!;
}

/// <summary>
/// Settings read from configuration at start (section "Config", overridable as Config__Name).
/// </summary>
public static class Config
{
    public static string ConnectionString { get; set; } = "Host=127.0.0.1;Port=5432;Database=rr3;Username=postgres";
    public static string DataFolder { get; set; } = @"I:\FlatOut Assets Pack\rr3server\data";
    public static string ExtractedFolder { get; set; } = @"I:\FlatOut Assets Pack\rr3server\extracted";
    public static string PackedFolder { get; set; } = @"I:\FlatOut Assets Pack\rr3server\packed";
    public static string AssetUtilPath { get; set; } = @"I:\FlatOut Assets Pack\rr3server\xapkbnkutil\xapklbnkutil.exe";
    public static string CarsFolder { get; set; } = "mods/cars";
    public static string TracksFolder { get; set; } = "mods/tracks";
    public static string ContentFolder { get; set; } = "mods/content";

    public static void Load(IConfiguration configuration)
    {
        // Every property here is a string, so assigning the raw configuration string fits each
        // one.
        foreach (var property in typeof(Config).GetProperties())
        {
            // A missing key yields null, which leaves the default in place.
            if (configuration[$"Config:{property.Name}"] is { } value)
            {
                property.SetValue(null, value);
            }
        }

        // CreateDirectory does nothing for a folder that already exists; relative paths resolve
        // against the working directory.
        Directory.CreateDirectory(CarsFolder);
        Directory.CreateDirectory(TracksFolder);
        Directory.CreateDirectory(ContentFolder);
        // Built last so the connection string already holds any configured override.
        App.Database = new SqlDatabase(ConnectionString);
    }
}

public static class Log
{
    public static void Error(string message, Exception exception) =>
        Console.Error.WriteLine($"[ERROR] {message}: {exception}");
}

/// <summary>
/// Runs SQL with its values bound as @p0, @p1, ... in argument order. "SELECT TOP n" is rewritten
/// to a trailing "LIMIT n" for PostgreSQL.
/// </summary>
public class SqlDatabase(string connectionString)
{
    /// <summary>
    /// Anchored at the start, so only a TOP right after the leading SELECT is rewritten.
    /// </summary>
    private static readonly Regex Top = new(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
    private readonly NpgsqlDataSource _dataSource = NpgsqlDataSource.Create(connectionString);

    public async Task<T> ExecuteUserDataScalarAsync<T>(string sql, params object?[] args)
    {
        await using var command = Command(sql, args);
        var value = await command.ExecuteScalarAsync();
        // A null or DBNull result yields default(T), for example 0 for int. Otherwise ChangeType
        // converts the value, so a long COUNT can be read as int.
        return value is null or DBNull ? default! : (T)Convert.ChangeType(value, typeof(T));
    }

    public async Task<int> ExecuteUserDataNonQueryAsync(string sql, params object?[] args)
    {
        await using var command = Command(sql, args);
        return await command.ExecuteNonQueryAsync();
    }

    public Task<DataTable> ExecuteTableAsync(string sql, params object?[] args) => ExecuteUserDataTableAsync(sql, args);

    public async Task<DataTable> ExecuteUserDataTableAsync(string sql, params object?[] args)
    {
        await using var command = Command(sql, args);
        await using var reader = await command.ExecuteReaderAsync();
        var table = new DataTable();
        while (await reader.ReadAsync())
        {
            var row = new DataRow();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // A date comes back as DateOnly; the callers read it as DateTime.
                var value = reader.GetValue(i);
                // A repeated column name overwrites the earlier value in the same row.
                row.Values[reader.GetName(i)] = value is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : value;
            }
            table.Rows.Add(row);
        }
        return table;
    }

    public Task<DataRow> ExecuteSingleRowAsync(string sql, params object?[] args) => ExecuteSingleUserDataRowAsync(sql, args);

    public async Task<DataRow> ExecuteSingleUserDataRowAsync(string sql, params object?[] args)
    {
        var table = await ExecuteUserDataTableAsync(sql, args);
        // With no rows, an empty DataRow comes back, and its indexer gives DBNull for every
        // column. Callers tell this case apart with IsEmpty.
        return table.IsEmpty ? new DataRow() : table[0];
    }

    private NpgsqlCommand Command(string sql, object?[] args)
    {
        var match = Top.Match(sql);
        if (match.Success)
        {
            // For example, "SELECT TOP 5 name FROM users ORDER BY id" becomes "SELECT name FROM
            // users ORDER BY id LIMIT 5". The match length includes the whitespace after the
            // number.
            sql = "SELECT " + sql[match.Length..] + " LIMIT " + match.Groups[1].Value;
        }

        var command = _dataSource.CreateCommand(sql);
        for (var i = 0; i < args.Length; i++)
        {
            // Argument i binds to @p{i}, and null is sent as DBNull.Value.
            command.Parameters.AddWithValue($"p{i}", args[i] ?? DBNull.Value);
        }
        return command;
    }
}

public class DataTable
{
    public List<DataRow> Rows { get; } = [];
    public bool IsEmpty => Rows.Count == 0;
    public DataRow this[int index] => Rows[index];
}

public class DataRow
{
    public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool IsEmpty => Values.Count == 0;
    /// <summary>
    /// An unknown column gives DBNull instead of throwing.
    /// </summary>
    public object this[string column] => Values.TryGetValue(column, out var value) ? value : DBNull.Value;
}

/// <summary>
/// Hands out the current request's <see cref="Data.GameDbContext"/>, so every use within one
/// request shares one unit of work.
/// </summary>
public static class DatabaseContext
{
    public static IHttpContextAccessor Accessor { get; set; } = null!;

    /// <summary>
    /// Each read resolves the context from the request's service provider. Outside a request
    /// HttpContext is null, and this throws.
    /// </summary>
    public static Data.GameDbContext Instance =>
        Accessor.HttpContext!.RequestServices.GetRequiredService<Data.GameDbContext>();
}
