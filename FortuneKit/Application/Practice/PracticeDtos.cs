namespace FortuneKit.Application.Practice;

/// <summary>鑑定予約 1 件。</summary>
public sealed record AppointmentDto(
    string AppointmentId,
    string CustomerName,
    DateTimeOffset ScheduledAt,
    string Theme,
    string Status,
    string Memo,
    int Fee = 0);
