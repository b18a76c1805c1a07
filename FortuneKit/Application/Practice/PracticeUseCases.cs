/*
 * Defines appointments and revenue figures, the repository contract that stores and totals them,
 * and use cases that forward to the injected IPracticeRepository. Creating an appointment is the
 * only call that checks its input: it rejects a blank customer name and trims it. The revenue
 * summary is taken at DateTimeOffset.Now, the machine's local clock with its offset, so which
 * appointments count as this month or as upcoming depends on that moment.
 */
namespace FortuneKit.Application.Practice;

/// <summary>
/// Fee is an int per appointment, while the revenue totals in the summary and monthly records are
/// typed as long.
/// </summary>
public sealed record CreateAppointmentRequest(string CustomerName, DateTimeOffset ScheduledAt, int Fee, string Theme, string Status, string Memo);

/// <summary>売上の集計：通算・今月（件数と金額）と、これからの予約件数。</summary>
public sealed record RevenueSummaryDto(int TotalCount, long TotalRevenue, int MonthCount, long MonthRevenue, int UpcomingCount);

/// <summary>月ごとの売上（Month は yyyy-MM）。</summary>
public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);

public interface IPracticeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<AppointmentDto> CreateAppointmentAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// now is supplied by the caller rather than read inside the repository, so the caller fixes
    /// the current month and the cut-off for upcoming appointments.
    /// </summary>
    Task<RevenueSummaryDto> GetRevenueSummaryAsync(DateTimeOffset now, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MonthlyRevenueDto>> GetMonthlyRevenueAsync(int months, CancellationToken cancellationToken = default);
}

public sealed class InitializePracticeStoreUseCase
{
    private readonly IPracticeRepository _repository;

    public InitializePracticeStoreUseCase(IPracticeRepository repository) => _repository = repository;

    public Task ExecuteAsync(CancellationToken cancellationToken = default) => _repository.InitializeAsync(cancellationToken);
}

public sealed class CreateAppointmentUseCase
{
    private readonly IPracticeRepository _repository;

    public CreateAppointmentUseCase(IPracticeRepository repository) => _repository = repository;

    /// <summary>
    /// The method is not async, so a blank name throws ArgumentException straight from
    /// ExecuteAsync; Theme, Status and Memo pass untrimmed and Fee is not checked.
    /// </summary>
    public Task<AppointmentDto> ExecuteAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("予約のお名前を入力してください。", nameof(request));
        }

        return _repository.CreateAppointmentAsync(request with { CustomerName = request.CustomerName.Trim() }, cancellationToken);
    }
}

/// <summary>予約の一覧（日時の新しい順に最大 limit 件）。</summary>
public sealed class ListAppointmentsUseCase
{
    private readonly IPracticeRepository _repository;

    public ListAppointmentsUseCase(IPracticeRepository repository) => _repository = repository;

    /// <summary>
    /// limit goes to the repository unchecked.
    /// </summary>
    public Task<IReadOnlyList<AppointmentDto>> ExecuteAsync(int limit, CancellationToken cancellationToken = default) =>
        _repository.ListAppointmentsAsync(limit, cancellationToken);
}

public sealed class GetRevenueSummaryUseCase
{
    private readonly IPracticeRepository _repository;

    public GetRevenueSummaryUseCase(IPracticeRepository repository) => _repository = repository;

    /// <summary>
    /// Local time with its offset is passed, not UTC, and it is read at each call, so two calls
    /// around midnight at month end can report different months.
    /// </summary>
    public Task<RevenueSummaryDto> ExecuteAsync(CancellationToken cancellationToken = default) =>
        _repository.GetRevenueSummaryAsync(DateTimeOffset.Now, cancellationToken);
}

/// <summary>予約のある月の売上（新しい月から最大 months か月分）。</summary>
public sealed class GetMonthlyRevenueUseCase
{
    private readonly IPracticeRepository _repository;

    public GetMonthlyRevenueUseCase(IPracticeRepository repository) => _repository = repository;

    /// <summary>
    /// months goes to the repository unchecked.
    /// </summary>
    public Task<IReadOnlyList<MonthlyRevenueDto>> ExecuteAsync(int months, CancellationToken cancellationToken = default) =>
        _repository.GetMonthlyRevenueAsync(months, cancellationToken);
}
