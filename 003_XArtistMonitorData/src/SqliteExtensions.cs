using System.Globalization;
using Microsoft.Data.Sqlite;

namespace XArtistMonitor.Data;

/// <summary>
/// Null-tolerant column reads; timestamps are stored as round-trip ("O") text.
/// </summary>
public static class SqliteDataReaderExtensions
{
    public static string? GetNullableString(this SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    public static string GetStringOrEmpty(this SqliteDataReader reader, int ordinal)
        => reader.GetNullableString(ordinal) ?? string.Empty;

    public static int GetInt32OrZero(this SqliteDataReader reader, int ordinal)
        => reader.GetNullableInt32(ordinal) ?? 0;

    public static int? GetNullableInt32(this SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    public static long? GetNullableInt64(this SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);

    /// <summary>
    /// Text that does not parse gives null rather than an error.
    /// </summary>
    public static DateTimeOffset? GetNullableDateTimeOffset(this SqliteDataReader reader, int ordinal)
        => DateTimeOffset.TryParse(reader.GetNullableString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
}

public static class SqliteConnectionExtensions
{
    /// <summary>
    /// Runs one statement with (name, value) parameters; a null value is bound as DBNull.
    /// </summary>
    public static async Task<int> ExecuteNonQueryAsync(
        this SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
