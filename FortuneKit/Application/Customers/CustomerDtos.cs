namespace FortuneKit.Application.Customers;

/// <summary>顧客に紐づく鑑定履歴 1 件。</summary>
public sealed record ReadingSessionDto(string SessionId, string CustomerId, string Theme, DateTimeOffset CreatedAt, string RuleSetId = "");
