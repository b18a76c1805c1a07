/*
 * Integration tests that run the customer, reading-session, appointment and backup use cases
 * against a real SQLite file in a fresh temporary folder. xUnit creates a new instance for each
 * test, so each test gets its own folder and database, built and initialised by the constructor
 * and deleted again by Dispose. Both repositories share one connection factory, so they work on
 * the same file, which the backup tests also read and overwrite. The Search and Create helpers fix
 * the paging values and the birth data, and the assertions depend on those values.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using FortuneKit.Security;

namespace FengshuiPro.Tests;

public sealed class DataTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance keeps tests that run in parallel from sharing a database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fsp-data-").FullName;
    private readonly SqliteCustomerRepository _customers;
    private readonly SqlitePracticeRepository _practice;

    public DataTests()
    {
        // Both repositories are given the same factory, so customer and practice data land in the
        // one file at DatabasePath.
        var connections = new SqliteConnectionFactory(new SqliteDataOptions(DatabasePath));
        _customers = new SqliteCustomerRepository(connections);
        _practice = new SqlitePracticeRepository(connections);
        // Constructors cannot await, so initialisation blocks here; the stores must be set up
        // before any test body runs.
        new InitializeCustomerStoreUseCase(_customers).ExecuteAsync().GetAwaiter().GetResult();
        new InitializePracticeStoreUseCase(_practice).ExecuteAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The recursive delete also removes the backup files that the backup test writes under the
    /// same folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private string DatabasePath => Path.Combine(_dir, "data", "fengshui.db");

    /// <summary>
    /// The tests pass an empty search text to list every customer, as the counts after deletion and
    /// restore show.
    /// </summary>
    private Task<IReadOnlyList<CustomerDto>> Search(string text) =>
        new SearchCustomersUseCase(_customers).ExecuteAsync(new CustomerSearchQuery(text, 100, 0));

    /// <summary>
    /// Every customer made here gets the same reading, birth date 1968-03-12, time 09:30 and male
    /// gender; the first test checks that these come back unchanged.
    /// </summary>
    private Task<CustomerDto> Create(string name) =>
        new CreateCustomerUseCase(_customers).ExecuteAsync(new CreateCustomerRequest(name, "ケンショウ", new DateOnly(1968, 3, 12), new TimeOnly(9, 30), Gender.Male, "", "メモ"));

    [Fact]
    public async Task Customer_is_created_found_updated_and_deleted()
    {
        // "太郎" finds "検証 太郎" by part of its name.
        var created = await Create("検証 太郎");
        var found = Assert.Single(await Search("太郎"));
        Assert.Equal((created.CustomerId, new DateOnly(1968, 3, 12), (TimeOnly?)new TimeOnly(9, 30), Gender.Male), (found.CustomerId, found.BirthDate, found.BirthTime, found.Gender));

        // Passing null for the birth time must clear the stored time, as the next assertions
        // check, and renaming must drop the old name from search results.
        await new UpdateCustomerUseCase(_customers).ExecuteAsync(new UpdateCustomerRequest(created.CustomerId, "検証 次郎", "", new DateOnly(1970, 1, 2), null, Gender.Female, "", ""));
        Assert.Empty(await Search("太郎"));
        var updated = Assert.Single(await Search("次郎"));
        Assert.Equal((new DateOnly(1970, 1, 2), (TimeOnly?)null, Gender.Female), (updated.BirthDate, updated.BirthTime, updated.Gender));

        // Delete returns true for an existing id; after it, updating that id must throw
        // KeyNotFoundException rather than recreate the row.
        Assert.True(await new DeleteCustomerUseCase(_customers).ExecuteAsync(created.CustomerId));
        Assert.Empty(await Search(""));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => new UpdateCustomerUseCase(_customers).ExecuteAsync(
            new UpdateCustomerRequest(created.CustomerId, "誰か", "", new DateOnly(1970, 1, 2), null, Gender.Female, "", "")));
    }

    [Fact]
    public async Task Search_value_with_quote_and_wildcards_is_matched_literally()
    {
        // "O'B" must match only "O'Brien" and not "Obrien", and "%" only the name that contains a
        // percent sign rather than every row; the quote-laden string finds nothing; all three
        // customers are still there.
        await Create("O'Brien 花子");
        await Create("Obrien 一郎");
        await Create("50% 割引");
        Assert.Equal("O'Brien 花子", Assert.Single(await Search("O'B")).DisplayName);
        Assert.Equal("50% 割引", Assert.Single(await Search("%")).DisplayName);
        Assert.Empty(await Search("' OR '1'='1"));
        Assert.Equal(3, (await Search("")).Count);
    }

    [Fact]
    public async Task Reading_session_is_listed_newest_first_and_deleted_with_its_customer()
    {
        var customer = await Create("検証 父");
        var create = new CreateReadingSessionUseCase(_customers);
        // The second session is created later, so newest-first order puts "家相鑑定" ahead of "総合鑑定"
        // and makes it the customer's LastReadingTheme in search results.
        await create.ExecuteAsync(new CreateReadingSessionRequest(customer.CustomerId, "FENGSHUI_STANDARD", "総合鑑定", "", "", "", "", ""));
        await create.ExecuteAsync(new CreateReadingSessionRequest(customer.CustomerId, "FENGSHUI_STANDARD", "家相鑑定", "", "", "", "", ""));
        var list = new ListReadingSessionsUseCase(_customers);

        var sessions = await list.ExecuteAsync(customer.CustomerId, 50);
        Assert.Equal(new[] { "家相鑑定", "総合鑑定" }, sessions.Select(s => s.Theme));
        Assert.Equal("家相鑑定", Assert.Single(await Search("父")).LastReadingTheme);
        // The second argument caps the count: a limit of 1 returns only one of the two sessions.
        Assert.Single(await list.ExecuteAsync(customer.CustomerId, 1));
        // A session for a customer id that does not exist is refused with KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => create.ExecuteAsync(new CreateReadingSessionRequest("C-none", "", "", "", "", "", "", "")));

        // After the customer is deleted, listing its sessions returns nothing.
        await new DeleteCustomerUseCase(_customers).ExecuteAsync(customer.CustomerId);
        Assert.Empty(await list.ExecuteAsync(customer.CustomerId, 50));
    }

    [Fact]
    public async Task Appointments_and_revenue_are_summed_by_month()
    {
        var jst = TimeSpan.FromHours(9);
        var create = new CreateAppointmentUseCase(_practice);
        // 3月31日 23時（日本時間）は UTC では同日 14時、どちらでも3月に数える
        foreach (var (when, fee) in new[] { (new DateTimeOffset(2026, 3, 31, 23, 0, 0, jst), 10000), (new DateTimeOffset(2026, 3, 5, 13, 0, 0, jst), 5000), (new DateTimeOffset(2026, 4, 1, 10, 0, 0, jst), 8000) })
        {
            await create.ExecuteAsync(new CreateAppointmentRequest("検証 父", when, fee, "総合鑑定", "予約", "メモ,セミコロン;含む"));
        }

        var listed = await new ListAppointmentsUseCase(_practice).ExecuteAsync(50);
        // Listing is newest first by scheduled time: 1 April (8000), then 31 March (10000), then 5
        // March (5000); the +09:00 offset and a memo holding commas and semicolons come back as
        // stored.
        Assert.Equal(new[] { 8000, 10000, 5000 }, listed.Select(a => a.Fee));
        Assert.Equal(new DateTimeOffset(2026, 4, 1, 10, 0, 0, jst), listed[0].ScheduledAt);
        Assert.Equal("メモ,セミコロン;含む", listed[0].Memo);

        var monthly = await new GetMonthlyRevenueUseCase(_practice).ExecuteAsync(12);
        // Months come newest first: April has one booking worth 8000, and March has two worth
        // 10000 + 5000 = 15000.
        Assert.Equal(new[] { new MonthlyRevenueDto("2026-04", 1, 8000), new MonthlyRevenueDto("2026-03", 2, 15000) }, monthly);
        var summary = await _practice.GetRevenueSummaryAsync(new DateTimeOffset(2026, 3, 20, 12, 0, 0, jst));
        // 3 and 23000 match all three appointments (8000 + 10000 + 5000), and 2 and 15000 match
        // the two in March.
        Assert.Equal(new RevenueSummaryDto(3, 23000, 2, 15000, 2), summary);
    }

    [Fact]
    public async Task Backup_restores_data_and_refuses_wrong_or_damaged_files()
    {
        // Backup and restore both use this format and passphrase, and the wrong-passphrase check
        // below changes only the passphrase.
        var format = new BackupFormat("FSPROBK1", "test-passphrase");
        var backup = new EncryptedBackupService(DatabasePath, format);
        await Create("検証 父");
        var file = Path.Combine(_dir, "out", "backup.fspbak");
        var result = await new CreateBackupUseCase(backup).ExecuteAsync(file);
        // BytesWritten must equal the real file size, and the customer name must not appear in the
        // file as plain UTF-8 bytes.
        Assert.Equal(new FileInfo(file).Length, result.BytesWritten);
        Assert.Equal(-1, File.ReadAllBytes(file).AsSpan().IndexOf("検証 父"u8));

        // This customer is added after the backup, so after restore only "検証 父" remains, which
        // shows that restore replaces the current data.
        await Create("検証 母");
        var restore = new RestoreBackupUseCase(backup);
        await restore.ExecuteAsync(file);
        Assert.Equal("検証 父", Assert.Single(await Search("")).DisplayName);

        var damaged = File.ReadAllBytes(file);
        // Flipping one bit near the end of the file must be caught as InvalidDataException, and so
        // must a wrong passphrase and a plain text file.
        damaged[^10] ^= 0x01;
        File.WriteAllBytes(file + ".bad", damaged);
        await Assert.ThrowsAsync<InvalidDataException>(() => restore.ExecuteAsync(file + ".bad"));
        await Assert.ThrowsAsync<InvalidDataException>(() => new EncryptedBackupService(DatabasePath, format with { Passphrase = "other" }).RestoreBackupAsync(file));
        File.WriteAllText(file + ".txt", "not a backup");
        await Assert.ThrowsAsync<InvalidDataException>(() => restore.ExecuteAsync(file + ".txt"));
        // None of the failed restores may change the data: exactly one customer is still there.
        Assert.Single(await Search(""));
    }
}
