/*
 * Defines the customer and reading-history records, the repository contract for them, and one use
 * case per operation that forwards to the injected ICustomerRepository. Only three use cases
 * change their input on the way. Searching trims the text and turns null into an empty string.
 * Creating or updating rejects a blank display name and trims it before the repository sees it.
 * The other use cases pass their arguments through unchanged, so limits, ids and missing customers
 * are left to the repository. With the SQLite repository, the tables exist only after
 * InitializeCustomerStoreUseCase has run.
 */
using FortuneKit.Domain;

namespace FortuneKit.Application.Customers;

/// <summary>
/// Limit and Offset page the results; the SQLite repository applies them as LIMIT and OFFSET after
/// ordering by registration.
/// </summary>
public sealed record CustomerSearchQuery(string Text, int Limit, int Offset);

/// <summary>
/// LastReadingTheme is not a stored field: the SQLite repository fills it from the customer's
/// newest reading session, or an empty string when there is none.
/// </summary>
public sealed record CustomerDto(string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Memo, string LastReadingTheme);

public sealed record CreateCustomerRequest(string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Memo);

public sealed record UpdateCustomerRequest(string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender, string Contact, string Memo);

/// <summary>
/// The SQLite repository stores each null text here as an empty string, so the NOT NULL columns
/// accept the row.
/// </summary>
public sealed record CreateReadingSessionRequest(string CustomerId, string RuleSetId, string Theme, string ChartSummary, string ReadingText, string PolishedText, string ReportPath, string Memo);

/// <summary>顧客一覧の1行（性別は表示用の文字）。</summary>
public sealed record CustomerListItem(string CustomerId, string DisplayName, string Kana, DateOnly BirthDate, TimeOnly? BirthTime, string GenderLabel, string LastReadingTheme);

/// <summary>リマインド（誕生日など）の1行。</summary>
public sealed record CustomerAlert(string DisplayName, string DueText, string Message);

public interface ICustomerRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default);

    Task<CustomerDto> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default);

    Task<CustomerDto> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string customerId, CancellationToken cancellationToken = default);

    Task<ReadingSessionDto> CreateReadingSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(string customerId, int limit, CancellationToken cancellationToken = default);
}

public sealed class InitializeCustomerStoreUseCase
{
    private readonly ICustomerRepository _repository;

    public InitializeCustomerStoreUseCase(ICustomerRepository repository) => _repository = repository;

    public Task ExecuteAsync(CancellationToken cancellationToken = default) => _repository.InitializeAsync(cancellationToken);
}

public sealed class SearchCustomersUseCase
{
    private readonly ICustomerRepository _repository;

    public SearchCustomersUseCase(ICustomerRepository repository) => _repository = repository;

    public Task<IReadOnlyList<CustomerDto>> ExecuteAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default) =>
        _repository.SearchAsync(query with { Text = query.Text?.Trim() ?? "" }, cancellationToken);
}

public sealed class CreateCustomerUseCase
{
    private readonly ICustomerRepository _repository;

    public CreateCustomerUseCase(ICustomerRepository repository) => _repository = repository;

    /// <summary>
    /// The method is not async, so a blank name throws ArgumentException directly from ExecuteAsync
    /// rather than inside the returned task, and callers must catch it around the call itself.
    /// </summary>
    public Task<CustomerDto> ExecuteAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.DisplayName))
        {
            throw new ArgumentException("顧客名を入力してください。", nameof(request));
        }

        // Only DisplayName is trimmed, for example "  A  " is stored as "A"; Kana, Contact and
        // Memo pass through as given.
        return _repository.CreateAsync(request with { DisplayName = request.DisplayName.Trim() }, cancellationToken);
    }
}

public sealed class UpdateCustomerUseCase
{
    private readonly ICustomerRepository _repository;

    public UpdateCustomerUseCase(ICustomerRepository repository) => _repository = repository;

    /// <summary>
    /// Same synchronous name check as creating; an id with no customer row fails later, in the
    /// repository, with KeyNotFoundException.
    /// </summary>
    public Task<CustomerDto> ExecuteAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.DisplayName))
        {
            throw new ArgumentException("顧客名を入力してください。", nameof(request));
        }

        return _repository.UpdateAsync(request with { DisplayName = request.DisplayName.Trim() }, cancellationToken);
    }
}

/// <summary>顧客と、その方の鑑定履歴をまとめて削除する。</summary>
public sealed class DeleteCustomerUseCase
{
    private readonly ICustomerRepository _repository;

    public DeleteCustomerUseCase(ICustomerRepository repository) => _repository = repository;

    /// <summary>
    /// Returns false when no customer row had that id; the SQLite repository still removes any
    /// sessions with that id in that case.
    /// </summary>
    public Task<bool> ExecuteAsync(string customerId, CancellationToken cancellationToken = default) =>
        _repository.DeleteAsync(customerId, cancellationToken);
}

public sealed class CreateReadingSessionUseCase
{
    private readonly ICustomerRepository _repository;

    public CreateReadingSessionUseCase(ICustomerRepository repository) => _repository = repository;

    /// <summary>
    /// No checks here; the SQLite repository throws KeyNotFoundException when CustomerId has no
    /// customer row.
    /// </summary>
    public Task<ReadingSessionDto> ExecuteAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default) =>
        _repository.CreateReadingSessionAsync(request, cancellationToken);
}

/// <summary>顧客の鑑定履歴（新しい順に最大 limit 件）。</summary>
public sealed class ListReadingSessionsUseCase
{
    private readonly ICustomerRepository _repository;

    public ListReadingSessionsUseCase(ICustomerRepository repository) => _repository = repository;

    /// <summary>
    /// limit reaches the repository's LIMIT clause unchecked.
    /// </summary>
    public Task<IReadOnlyList<ReadingSessionDto>> ExecuteAsync(string customerId, int limit, CancellationToken cancellationToken = default) =>
        _repository.ListReadingSessionsAsync(customerId, limit, cancellationToken);
}
