/*
 * Stores customers and their reading sessions in two SQLite tables and maps rows to the
 * application records. Each method opens its own connection from the factory and disposes it
 * before returning, and each statement lists its arguments in @p0, @p1 order. Values are kept as
 * invariant text: birth date as yyyy-MM-dd, birth time as HH:mm:ss, gender as the enum name, and
 * timestamps as round-trip strings of DateTimeOffset.UtcNow. A customer's last reading theme is
 * not stored; a subquery computes it whenever customers are read, and creating or updating
 * re-reads the row so the returned record has it filled.
 */
using System.Globalization;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;
using static FortuneKit.Data.Sqlite.SqliteConnectionFactory;

namespace FortuneKit.Data.Customers;

/// <summary>顧客と鑑定履歴を SQLite に保存する。</summary>
public sealed class SqliteCustomerRepository : ICustomerRepository
{
    /// <summary>
    /// The ninth column is the theme of the newest session, with rowid breaking ties between equal
    /// timestamps, or '' when the customer has none. All timestamps come from UtcNow in the
    /// fixed-width "o" format with the same +00:00 offset, so ordering the text also orders by
    /// time. Search and GetAsync both use this list, so its order must match the reader indices 0
    /// to 8 in ReadCustomersAsync.
    /// </summary>
    private const string CustomerColumns =
        "c.customer_id, c.display_name, c.kana, c.birth_date, c.birth_time, c.gender, c.contact, c.memo, " +
        "COALESCE((SELECT s.theme FROM reading_sessions s WHERE s.customer_id = c.customer_id ORDER BY s.created_at DESC, s.rowid DESC LIMIT 1), '')";

    private readonly ISqliteConnectionFactory _connections;

    public SqliteCustomerRepository(ISqliteConnectionFactory connections) => _connections = connections;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this can run on each start and leaves existing
    /// tables, data and the index unchanged; the index serves the per-customer session lookups
    /// ordered by created_at.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await Command(connection, """
            CREATE TABLE IF NOT EXISTS customers (
                customer_id TEXT PRIMARY KEY, display_name TEXT NOT NULL, kana TEXT NOT NULL,
                birth_date TEXT NOT NULL, birth_time TEXT NULL, gender TEXT NOT NULL,
                contact TEXT NOT NULL, memo TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS reading_sessions (
                session_id TEXT PRIMARY KEY, customer_id TEXT NOT NULL, rule_set_id TEXT NOT NULL, theme TEXT NOT NULL,
                chart_summary TEXT NOT NULL, reading_text TEXT NOT NULL, polished_text TEXT NOT NULL,
                report_path TEXT NOT NULL, memo TEXT NOT NULL, created_at TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_reading_sessions_customer ON reading_sessions(customer_id, created_at);
            """).ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default)
    {
        // An empty text skips the filter and returns every customer in the page; instr matching is
        // case-sensitive, and only display_name and kana are searched.
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // instr で部分一致：検索語の ' % _ などは文字どおりに扱われる。登録順に並べる。
        await using var command = Command(connection,
            $"SELECT {CustomerColumns} FROM customers c " +
            "WHERE @p0 = '' OR instr(c.display_name, @p0) > 0 OR instr(c.kana, @p0) > 0 " +
            "ORDER BY c.rowid LIMIT @p1 OFFSET @p2",
            query.Text ?? "", query.Limit, query.Offset);
        return await ReadCustomersAsync(command, cancellationToken);
    }

    public async Task<CustomerDto> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        // The id is "C-" plus the first 12 hex digits of a new GUID, 14 characters in all;
        // customer_id is the primary key, so a repeated id would make the insert throw.
        var id = "C-" + Guid.NewGuid().ToString("N")[..12];
        // The same string fills both created_at and updated_at, which is why @p8 appears twice in
        // VALUES.
        var now = DateTimeOffset.UtcNow.ToString("o");
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // DisplayName goes in as given, since the use case has already rejected blank names; null
        // Kana, Contact and Memo become "" for their NOT NULL columns.
        await Command(connection,
            "INSERT INTO customers (customer_id, display_name, kana, birth_date, birth_time, gender, contact, memo, created_at, updated_at) " +
            "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p8)",
            id, request.DisplayName, request.Kana ?? "", FormatDate(request.BirthDate), FormatTime(request.BirthTime), request.Gender.ToString(),
            request.Contact ?? "", request.Memo ?? "", now).ExecuteNonQueryAsync(cancellationToken);
        // The row is read back on the same connection so the returned record carries the computed
        // last reading theme.
        return await GetAsync(connection, id, cancellationToken);
    }

    public async Task<CustomerDto> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // created_at is not touched, and only updated_at gets the new time.
        var changed = await Command(connection,
            "UPDATE customers SET display_name = @p1, kana = @p2, birth_date = @p3, birth_time = @p4, gender = @p5, contact = @p6, memo = @p7, updated_at = @p8 " +
            "WHERE customer_id = @p0",
            request.CustomerId, request.DisplayName, request.Kana ?? "", FormatDate(request.BirthDate), FormatTime(request.BirthTime), request.Gender.ToString(),
            request.Contact ?? "", request.Memo ?? "", DateTimeOffset.UtcNow.ToString("o")).ExecuteNonQueryAsync(cancellationToken);
        // Zero changed rows means no customer has that id.
        if (changed == 0)
        {
            throw new KeyNotFoundException($"顧客（{request.CustomerId}）が見つかりません。");
        }

        return await GetAsync(connection, request.CustomerId, cancellationToken);
    }

    public async Task<bool> DeleteAsync(string customerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // Sessions are deleted before the customer, in one transaction; an exception before
        // CommitAsync leaves the transaction uncommitted, and disposing it rolls both deletes
        // back.
        await using var transaction = connection.BeginTransaction();
        await Command(connection, "DELETE FROM reading_sessions WHERE customer_id = @p0", customerId).ExecuteNonQueryAsync(cancellationToken);
        var deleted = await Command(connection, "DELETE FROM customers WHERE customer_id = @p0", customerId).ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // True only when a customer row went; sessions left under an id with no customer are still
        // removed, and false is returned.
        return deleted > 0;
    }

    public async Task<ReadingSessionDto> CreateReadingSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default)
    {
        var id = "S-" + Guid.NewGuid().ToString("N")[..12];
        var createdAt = DateTimeOffset.UtcNow;
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // SQLite returns COUNT(*) as a long, which Convert.ToInt64 accepts; the check keeps
        // sessions from being stored for an unknown id.
        var exists = await Command(connection, "SELECT COUNT(*) FROM customers WHERE customer_id = @p0", request.CustomerId).ExecuteScalarAsync(cancellationToken);
        if (Convert.ToInt64(exists) == 0)
        {
            throw new KeyNotFoundException($"顧客（{request.CustomerId}）が見つかりません。");
        }

        await Command(connection,
            "INSERT INTO reading_sessions (session_id, customer_id, rule_set_id, theme, chart_summary, reading_text, polished_text, report_path, memo, created_at) " +
            "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
            id, request.CustomerId, request.RuleSetId ?? "", request.Theme ?? "", request.ChartSummary ?? "", request.ReadingText ?? "",
            request.PolishedText ?? "", request.ReportPath ?? "", request.Memo ?? "", createdAt.ToString("o")).ExecuteNonQueryAsync(cancellationToken);
        // The record is built from the values just written, not read back, and createdAt keeps its
        // UTC offset.
        return new ReadingSessionDto(id, request.CustomerId, request.Theme ?? "", createdAt, request.RuleSetId ?? "");
    }

    public async Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(string customerId, int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        // Newest first, with rowid as tie-break for equal timestamps; limit is applied in SQL.
        await using var command = Command(connection,
            "SELECT session_id, customer_id, rule_set_id, theme, created_at FROM reading_sessions WHERE customer_id = @p0 " +
            "ORDER BY created_at DESC, rowid DESC LIMIT @p1",
            customerId, limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var list = new List<ReadingSessionDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // The selected columns are ordered differently from the record: index 3 is the theme
            // and index 2 the rule set id. RoundtripKind keeps the stored offset.
            list.Add(new ReadingSessionDto(reader.GetString(0), reader.GetString(1), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), reader.GetString(2)));
        }

        return list;
    }

    private static async Task<CustomerDto> GetAsync(SqliteConnection connection, string id, CancellationToken cancellationToken)
    {
        await using var command = Command(connection, $"SELECT {CustomerColumns} FROM customers c WHERE c.customer_id = @p0", id);
        // Single throws when no row has that id, so callers reach it only after a successful
        // insert or update.
        return (await ReadCustomersAsync(command, cancellationToken)).Single();
    }

    private static async Task<IReadOnlyList<CustomerDto>> ReadCustomersAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var list = new List<CustomerDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Indices follow CustomerColumns. ParseExact throws on stored dates or times not in
            // the written formats, and an unknown gender name becomes Gender.Unknown instead of
            // failing.
            list.Add(new CustomerDto(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                DateOnly.ParseExact(reader.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? null : TimeOnly.ParseExact(reader.GetString(4), "HH:mm:ss", CultureInfo.InvariantCulture),
                Enum.TryParse<Gender>(reader.GetString(5), out var gender) ? gender : Gender.Unknown,
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8)));
        }

        return list;
    }

    /// <summary>
    /// The invariant culture keeps the stored text the same whatever culture the process uses.
    /// </summary>
    private static string FormatDate(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? FormatTime(TimeOnly? time) => time?.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}
