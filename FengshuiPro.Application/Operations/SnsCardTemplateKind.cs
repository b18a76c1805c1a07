/*
 * Three card templates numbered from one, so the default value zero names none of them.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>SNS カードのテンプレート。</summary>
public enum SnsCardTemplateKind
{
    TodayDirections = 1,
    GuaGuide = 2,
    MonthlyFlow = 3,
}
