/*
 * Loads and saves the whole mail template set as one unit.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>
/// メール文面テンプレートの保存契約。
/// </summary>
public interface IMailTemplateStore
{
    MailTemplateSet Load();

    void Save(MailTemplateSet templates);
}
