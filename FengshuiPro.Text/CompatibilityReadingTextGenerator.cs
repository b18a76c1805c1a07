/*
 * Renders a two-chart compatibility result into one plain-text report in the same 【section】 form
 * as the professional reading: each person's life trigram, the relations and theme scores of the
 * analysis, its notes, the directions the two share, the premium deep readings when the library
 * is on, and the common disclaimer. The analysis texts come from FengshuiCompatibilityResult.
 */
using System.Text;
using FengshuiPro.Core.Domain;
using FengshuiPro.Application.Readings;
using FengshuiPro.Text.Library;

namespace FengshuiPro.Text;

/// <summary>相性鑑定の読み物（<see cref="ICompatibilityReadingTextGenerator"/> の実装）。</summary>
public sealed class CompatibilityReadingTextGenerator : ICompatibilityReadingTextGenerator
{
    public string Generate(FengshuiChart chartA, FengshuiChart chartB, FengshuiCompatibilityResult result)
    {
        ArgumentNullException.ThrowIfNull(chartA);
        ArgumentNullException.ThrowIfNull(chartB);
        ArgumentNullException.ThrowIfNull(result);
        var sb = new StringBuilder();
        // Names fall back to the result's names when the chart input is blank, as the report lines do.
        string nameA = string.IsNullOrWhiteSpace(chartA.Input.DisplayName) ? result.NameA : chartA.Input.DisplayName;
        string nameB = string.IsNullOrWhiteSpace(chartB.Input.DisplayName) ? result.NameB : chartB.Input.DisplayName;

        sb.AppendLine("【相性の総論】");
        sb.AppendLine(result.Summary);
        sb.AppendLine();

        sb.AppendLine("【お二人の本命卦】");
        foreach (var (name, chart) in new[] { (nameA, chartA), (nameB, chartB) })
        {
            sb.AppendLine($"・{name}様：{ReadingMaster.GuaSummary(chart.Gua)}。{ReadingMaster.TrigramPersonality(chart.Gua.Trigram)}。" +
                          $"生気は{chart.BaZhai.Best.Direction.Kanji()}、絶命は{chart.BaZhai.Worst.Direction.Kanji()}です。");
        }
        sb.AppendLine();

        sb.AppendLine("【群・五行・配卦】");
        foreach (CompatibilityRelation r in result.Relations)
        {
            sb.AppendLine($"・{r.Category}：{r.Relation}（{r.Target}）{r.Note}");
        }
        sb.AppendLine();

        sb.AppendLine("【テーマ別の相性】");
        foreach (CompatibilityScoreRow t in result.Themes)
        {
            sb.AppendLine($"・{t.Theme}：{t.Score}点（{t.Grade}）{t.Point}");
        }
        sb.AppendLine();

        sb.AppendLine("【活かし合う点】");
        sb.AppendLine(result.ComplementNote);
        sb.AppendLine();
        sb.AppendLine("【気をつけたい点】");
        sb.AppendLine(result.ClashNote);
        sb.AppendLine();

        sb.AppendLine("【二人の方位】");
        foreach (var (label, dirs) in new[] { ("共通の吉方位", result.SharedDirections.Auspicious), ("共通の凶方位", result.SharedDirections.Inauspicious) })
        {
            sb.AppendLine($"・{label}：{(dirs.Count == 0 ? "重なりなし" : string.Join("・", dirs.Select(d => d.Kanji())))}");
        }
        sb.AppendLine();

        // The premium block is switched by the same static library flag as the professional reading.
        if (PremiumReadingLibrary.Enabled)
        {
            ProfessionalReadingTextGenerator.AppendDeepSection(sb, "相性", [CompatibilityPairLibrary.Find(chartA.Gua.Trigram, chartB.Gua.Trigram)]);
            ProfessionalReadingTextGenerator.AppendDeepSection(sb, "住まいの整え方", HomeCareThemeLibrary.ForDomain("home"));
        }
        ProfessionalReadingTextGenerator.AppendDisclaimer(sb);
        return sb.ToString().TrimEnd();
    }
}
