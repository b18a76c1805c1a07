/*
 * Per-customer note history contract: every call takes the customer id, and deletion of a single
 * entry is addressed by entry id.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// 顧客ごとのノート（履歴）の保存契約。
/// </summary>
public interface ICockpitNoteStore
{
    IReadOnlyList<CockpitNoteEntry> Load(string customerId);

    void Append(string customerId, CockpitNoteEntry entry);

    void Update(string customerId, CockpitNoteEntry entry);

    void Delete(string customerId, string entryId);

    void DeleteAll(string customerId);
}
