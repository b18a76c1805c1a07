namespace FengshuiPro.Presentation.Models;

/// <summary>吉日カレンダーの候補日1行。</summary>
public sealed record AuspiciousDayRow(DateOnly Date, string Branch, string Mark, string Note);
