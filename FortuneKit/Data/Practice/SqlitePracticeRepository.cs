/*
 * Stores appointments in one SQLite table and computes revenue from it with SQL aggregates. Each
 * appointment keeps its time twice: as round-trip text with its original offset, whose first seven
 * characters give the month used for grouping, and as UTC milliseconds used for ordering and for
 * the upcoming cut-off. Create returns a result built from the request; the list and revenue
 * methods read the table.
 */
using System.Globalization;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Sqlite;
using static FortuneKit.Data.Sqlite.SqliteConnectionFactory;

namespace FortuneKit.Data.Practice;

/// <summary>
/// 予約と売上を SQLite に保存する。日時は入力時の時差つきで保存し（月はその時差での yyyy-MM）、
/// 前後の比較には UTC のミリ秒を使う。
/// </summary>
public sealed class SqlitePracticeRepository : IPracticeRepository
{
    private readonly ISqliteConnectionFactory _connections;

    public SqlitePracticeRepository(ISqliteConnectionFactory connections) => _connections = connections;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // The index on scheduled_utc_ms serves the list ordering and the upcoming comparison.
        await Command(connection, """
            CREATE TABLE IF NOT EXISTS appointments (
                appointment_id TEXT PRIMARY KEY, customer_name TEXT NOT NULL, scheduled_at TEXT NOT NULL,
                scheduled_utc_ms INTEGER NOT NULL, fee INTEGER NOT NULL, theme TEXT NOT NULL,
                status TEXT NOT NULL, memo TEXT NOT NULL, created_at TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_appointments_scheduled ON appointments(scheduled_utc_ms);
            """).ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<AppointmentDto> CreateAppointmentAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        var id = "A-" + Guid.NewGuid().ToString("N")[..12];
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // ScheduledAt is written twice, as offset text and as UTC milliseconds; the two must stay
        // in step, because month grouping reads one and ordering reads the other.
        await Command(connection,
            "INSERT INTO appointments (appointment_id, customer_name, scheduled_at, scheduled_utc_ms, fee, theme, status, memo, created_at) " +
            "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
            id, request.CustomerName, request.ScheduledAt.ToString("o", CultureInfo.InvariantCulture), request.ScheduledAt.ToUnixTimeMilliseconds(),
            request.Fee, request.Theme ?? "", request.Status ?? "", request.Memo ?? "", DateTimeOffset.UtcNow.ToString("o")).ExecuteNonQueryAsync(cancellationToken);
        return new AppointmentDto(id, request.CustomerName, request.ScheduledAt, request.Theme ?? "", request.Status ?? "", request.Memo ?? "", request.Fee);
    }

    public async Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // Newest scheduled time comes first, with the later insert first on ties; a negative limit
        // means no limit in SQLite.
        await using var command = Command(connection,
            "SELECT appointment_id, customer_name, scheduled_at, fee, theme, status, memo FROM appointments " +
            "ORDER BY scheduled_utc_ms DESC, rowid DESC LIMIT @p0", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var list = new List<AppointmentDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Fee is column 3 but the DTO's last argument; the parsed time keeps the offset it was
            // saved with.
            list.Add(new AppointmentDto(reader.GetString(0), reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetInt32(3)));
        }

        return list;
    }

    public async Task<RevenueSummaryDto> GetRevenueSummaryAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // In SQLite a comparison gives 0 or 1, so SUM of a comparison counts matching rows, and
        // COALESCE turns the NULL sums of an empty table into 0. For example, an appointment at
        // 00:30+09:00 on the first day of a month counts in that new month, although in UTC it
        // falls in the previous one. Upcoming counts only times strictly later than now.
        await using var command = Command(connection,
            "SELECT COUNT(*), COALESCE(SUM(fee), 0), " +
            "COALESCE(SUM(substr(scheduled_at, 1, 7) = @p0), 0), COALESCE(SUM(CASE WHEN substr(scheduled_at, 1, 7) = @p0 THEN fee ELSE 0 END), 0), " +
            "COALESCE(SUM(scheduled_utc_ms > @p1), 0) FROM appointments",
            now.ToString("yyyy-MM", CultureInfo.InvariantCulture), now.ToUnixTimeMilliseconds());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An aggregate without GROUP BY always returns one row, so the single ReadAsync finds data
        // even when the table is empty.
        await reader.ReadAsync(cancellationToken);
        return new RevenueSummaryDto(reader.GetInt32(0), reader.GetInt64(1), reader.GetInt32(2), reader.GetInt64(3), reader.GetInt32(4));
    }

    public async Task<IReadOnlyList<MonthlyRevenueDto>> GetMonthlyRevenueAsync(int months, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // Months are compared as yyyy-MM text, so descending text order puts the newest first;
        // SUM(fee) is never NULL, because fee is NOT NULL and each group has at least one row.
        await using var command = Command(connection,
            "SELECT substr(scheduled_at, 1, 7) AS month, COUNT(*), SUM(fee) FROM appointments GROUP BY month ORDER BY month DESC LIMIT @p0", months);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var list = new List<MonthlyRevenueDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add(new MonthlyRevenueDto(reader.GetString(0), reader.GetInt32(1), reader.GetInt64(2)));
        }

        return list;
    }
}
