/*
 * Splits customer tuples into batch targets and skipped display names. An optional ID collection
 * first narrows the candidates, and each remaining customer then becomes either a target or a
 * skipped entry. Nothing is shared between calls.
 */
using FortuneKit.Domain;

namespace FengshuiPro.Application.Operations;

/// <summary>
/// プロ版PDF一括生成用の前処理。
/// 顧客のうち生年月日が無い者は省き、スキップ名を返せるように
/// 前処理だけを純粋メソッドとして分離している。
/// </summary>
public static class PremiumBatchPlanner
{
    /// <summary>
    /// 一括生成の対象を絞る前処理。
    /// 生年月日未入力の者を対象から外し（<see cref="SelectionResult.SkippedNames"/> へ残す）、
    /// <paramref name="selectedCustomerIds"/> を渡す場合はそこに含まれるIDだけへ絞る。
    /// </summary>
    public static SelectionResult SelectTargets(
        IEnumerable<(string Id, string Name, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender)> customers,
        IReadOnlyCollection<string>? selectedCustomerIds = null)
    {
        // A null or empty ID collection keeps every customer. Only a non-empty one filters, and it
        // is checked lazily once per customer during the loop.
        var candidates = selectedCustomerIds switch
        {
            { Count: > 0 } ids => customers.Where(c => ids.Contains(c.Id)),
            _ => customers
        };

        var targets = new List<PremiumBatchTarget>();
        var skipped = new List<string>();
        foreach (var customer in candidates)
        {
            // The default DateOnly (0001-01-01) counts as a missing birth date.
            if (customer.BirthDate == default)
            {
                // A blank name falls back to the Id, so Name " " with Id "c1" records "c1".
                skipped.Add(string.IsNullOrWhiteSpace(customer.Name) ? customer.Id : customer.Name);
                continue;
            }

            targets.Add(new PremiumBatchTarget(customer.Id, customer.Name, customer.BirthDate, customer.BirthTime, customer.Gender));
        }

        // Both lists keep input order, and duplicate customers are not removed.
        return new SelectionResult(targets, skipped);
    }

    /// <param name="Targets">生成対象（生年月日が揃っている者だけ）。</param>
    /// <param name="SkippedNames">生年月日未入力のため対象から外した表示名。</param>
    public sealed record SelectionResult(
        IReadOnlyList<PremiumBatchTarget> Targets,
        IReadOnlyList<string> SkippedNames);
}

/// <summary>一括生成の対象者 1 名。</summary>
public sealed record PremiumBatchTarget(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender);
