/*
 * Renders a chart into one plain-text Japanese report by calling a fixed sequence of section
 * writers on a shared StringBuilder. Each writer adds a bracketed heading, its lines and a
 * trailing blank line. Content comes from the chart's life trigram, its eight-direction readings,
 * the optional flying-star chart and the annual rows, with fixed phrases taken from ReadingMaster.
 * The theme string picks the key star, the extra advice line and, for premium output, which
 * library entries are looked up. Premium lookups may return nothing, and missing entries are
 * dropped rather than printed.
 */
using System.Text;
using FengshuiPro.Core.Calculation;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Application.Readings;
using FengshuiPro.Text.Library;

namespace FengshuiPro.Text;

/// <summary>テンプレではない「方位凶すべて＋年×宮立体読み」（<see cref="IProfessionalReadingTextGenerator"/> の実装）。</summary>
public sealed class ProfessionalReadingTextGenerator : IProfessionalReadingTextGenerator
{
    /// <summary>
    /// Section order is fixed and the disclaimer always comes last. The raw theme, not the label,
    /// is passed on for keyword matching, so a blank theme gets the general-reading label and falls
    /// into no keyword branch.
    /// </summary>
    public string Generate(FengshuiChart chart, string theme)
    {
        ArgumentNullException.ThrowIfNull(chart);
        var sb = new StringBuilder();

        // A blank or whitespace-only display name is replaced with a generic honorific, so the
        // greeting never reads empty.
        string name = string.IsNullOrWhiteSpace(chart.Input.DisplayName) ? "ご相談者" : chart.Input.DisplayName;
        string themeLabel = string.IsNullOrWhiteSpace(theme) ? "総合鑑定" : theme;

        AppendOverview(sb, chart, name, themeLabel);
        AppendGroupAndDirections(sb, chart);
        AppendAuspicious(sb, chart);
        AppendInauspicious(sb, chart);
        AppendXuankong(sb, chart);
        AppendAnnual(sb, chart);
        AppendThemeDeepDive(sb, chart, themeLabel, theme);
        // The premium block is switched by a static library flag, not by any argument, and sits
        // between the theme advice and the disclaimer.
        if (PremiumReadingLibrary.Enabled)
        {
            AppendPremiumDeepReadings(sb, chart, theme);
        }
        AppendDisclaimer(sb);

        // Every section ends with AppendLine, so the trailing line break is trimmed off.
        return sb.ToString().TrimEnd();
    }

    private static void AppendOverview(StringBuilder sb, FengshuiChart chart, string name, string themeLabel)
    {
        BenmingGua g = chart.Gua;
        sb.AppendLine($"【本命卦の総論（{themeLabel}）】");
        sb.AppendLine(
            $"{name}様の本命卦は、{g.KuaNumber}・{g.Trigram.Kanji()}（{g.Trigram.Reading()}）です。" +
            $"五行は{g.Element.Kanji()}、定位は{g.HomeDirection.Kanji()}、{g.Group.Label()}に属します。");
        sb.AppendLine(ReadingMaster.TrigramPersonality(g.Trigram) + "。");
        sb.AppendLine($"（本命卦は生年と性別から定めます。本鑑定では{g.BoundaryNote}）");
        AppendBlank(sb);
    }

    private static void AppendGroupAndDirections(StringBuilder sb, FengshuiChart chart)
    {
        sb.AppendLine("【東西四命と方位の基本】");
        sb.AppendLine(ReadingMaster.GroupMeaning(chart.Gua.Group) + "。");
        DirectionReading best = chart.BaZhai.Best;
        DirectionReading worst = chart.BaZhai.Worst;
        sb.AppendLine(
            $"あなたにとっての最良の方位（生気）は{best.Direction.Kanji()}、" +
            $"最も注意したい方位（絶命）は{worst.Direction.Kanji()}です。");
        sb.AppendLine("八つの方位それぞれに吉凶（八游星）が割り当てられ、住まいの間取りや向きを考える土台になります。");
        AppendBlank(sb);
    }

    private static void AppendAuspicious(StringBuilder sb, FengshuiChart chart)
    {
        sb.AppendLine("【四吉方の活かし方】");
        foreach (DirectionReading d in chart.BaZhai.FourAuspicious)
        {
            sb.AppendLine($"・{d.Direction.Kanji()}＝{d.Star.Kanji()}（{d.Star.RankLabel()}・{d.Star.StarName()}／{d.Star.Element().Kanji()}）：{d.Star.DomainText()}。{ReadingMaster.AuspiciousUse(d.Star)}。");
        }
        AppendBlank(sb);
    }

    private static void AppendInauspicious(StringBuilder sb, FengshuiChart chart)
    {
        sb.AppendLine("【四凶方への備え】");
        foreach (DirectionReading d in chart.BaZhai.FourInauspicious)
        {
            sb.AppendLine($"・{d.Direction.Kanji()}＝{d.Star.Kanji()}（{d.Star.RankLabel()}・{d.Star.StarName()}）：{d.Star.DomainText()}。{ReadingMaster.InauspiciousCaution(d.Star)}。");
        }
        sb.AppendLine("凶方位は「使い方」で備えるものであり、恐れる必要はありません。水回り・収納に充て、長居を避けるだけで十分に和らぎます。");
        AppendBlank(sb);
    }

    private static void AppendXuankong(StringBuilder sb, FengshuiChart chart)
    {
        sb.AppendLine("【住まいと方位（玄空飛星）】");
        XuankongChart? xk = chart.Xuankong;
        // Without a flying-star chart the section prints a prompt for facing and move-in data
        // instead, so the heading appears either way.
        if (xk is not null)
        {
            sb.AppendLine($"お住まいは{xk.FacingLabel}。三元九運の{xk.Period}運の盤で見ています。");
            FlyingStarPalace center = xk.Center;
            sb.AppendLine($"中宮の運星は{ReadingMaster.NineStarName(center.BaseStar)}。各方位に運星・山星・向星が配され、山星は人・健康、向星は財・気の流れを司ります。");
            foreach (string note in xk.Notes)
            {
                sb.AppendLine($"・{note}");
            }
        }
        else
        {
            sb.AppendLine("お住まいの『向き（玄関の正面方位）』と『入居時期』を入力すると、玄空飛星盤（九宮の運星・山星・向星）を作成し、部屋ごとの吉凶をより精密に読めます。看板機能の「玄空飛星」画面からお試しください。");
        }
        AppendBlank(sb);
    }

    private static void AppendAnnual(StringBuilder sb, FengshuiChart chart)
    {
        sb.AppendLine("【年運（流年）】");
        IReadOnlyList<AnnualRow> annuals = chart.Annuals;
        // With no annual rows the heading stays, a placeholder line is printed and the method
        // returns early, still adding the blank separator.
        if (annuals.Count == 0)
        {
            sb.AppendLine("年運の情報がありません。");
            AppendBlank(sb);
            return;
        }
        // The first row is treated as the headline year for the Grand Duke, Year Breaker and
        // highlight sentences.
        AnnualRow now = annuals[0];
        sb.AppendLine(
            $"{now.Year}年は{ReadingMaster.NineStarName(now.CenterStar)}が中宮に巡る年。" +
            $"太歳は{now.GrandDukeDirection.Kanji()}・歳破は{now.YearBreakerDirection.Kanji()}にあたり、この方位での大きな造作（増改築・移転）は控えると無難です。");
        sb.AppendLine($"あなたの生気（{now.HighlightDirection.Kanji()}）を意識して過ごすと、運気を取り込みやすい一年になります。");
        // The multi-year list appears only with two or more rows and shows at most the first five,
        // repeating the headline year. With three rows, all three are listed.
        if (annuals.Count > 1)
        {
            sb.AppendLine("向こう数年の流年中宮の移り変わり：");
            foreach (AnnualRow y in annuals.Take(5))
            {
                sb.AppendLine($"・{y.Year}年：中宮 {ReadingMaster.NineStarName(y.CenterStar)}／太歳 {y.GrandDukeDirection.Kanji()}");
            }
        }
        AppendBlank(sb);
    }

    private static void AppendThemeDeepDive(StringBuilder sb, FengshuiChart chart, string themeLabel, string theme)
    {
        sb.AppendLine($"【テーマ別の深掘り（{themeLabel}）】");
        // A null theme is coalesced because ThemeStar calls Contains on its argument.
        EightStar star = ReadingMaster.ThemeStar(theme ?? "");
        // First throws InvalidOperationException if no direction carries the chosen star, so the
        // direction set must hold every star used in this method.
        DirectionReading dir = chart.BaZhai.Directions.First(d => d.Star == star);
        sb.AppendLine($"このテーマで鍵となるのは{star.Kanji()}（{star.DomainText()}）の方位＝{dir.Direction.Kanji()}です。{ReadingMaster.AuspiciousUse(star)}。");
        // Comparing the null-conditional result with true treats a null theme as no match. Love
        // and marriage are checked first, so a theme naming both marriage and work gets the
        // marriage advice.
        if (theme?.Contains("恋愛") == true || theme?.Contains("結婚") == true)
        {
            sb.AppendLine($"良縁を望むなら、寝室の枕の向きや食卓を延年（{chart.BaZhai.Directions.First(d => d.Star == EightStar.YanNian).Direction.Kanji()}）へ。和合と縁の質が高まります。");
        }
        else if (theme?.Contains("金") == true || theme?.Contains("仕事") == true || theme?.Contains("事業") == true || theme?.Contains("転職") == true)
        {
            sb.AppendLine($"財・仕事運は、玄関とデスクを生気（{chart.BaZhai.Best.Direction.Kanji()}）に向けるのが王道。天医（{chart.BaZhai.Directions.First(d => d.Star == EightStar.TianYi).Direction.Kanji()}）で英気を養うと持続します。");
        }
        else if (theme?.Contains("健康") == true)
        {
            sb.AppendLine($"健康は天医（{chart.BaZhai.Directions.First(d => d.Star == EightStar.TianYi).Direction.Kanji()}）で眠るのが第一。これは風水上の傾向であり、医療診断ではありません。気になる症状は必ず医療機関へ。");
        }
        else
        {
            sb.AppendLine("総合的には、四吉方を生活の中心（玄関・寝室・仕事机）に、四凶方を水回り・収納に充てるのが基本です。");
        }
        AppendBlank(sb);
    }

    /// <summary>
    /// One shared engine instance, used only to turn the chart's base year into a period number.
    /// </summary>
    private static readonly IFengshuiCalculationEngine PeriodEngine = new FengshuiCalculationEngine();

    /// <summary>凶尽くしにしない。テーマに直結する本命の読み＋生気・絶命の方位＋部屋別を立体結合して読む（<see cref="PremiumReadingLibrary"/>）。</summary>
    private static void AppendPremiumDeepReadings(StringBuilder sb, FengshuiChart chart, string theme)
    {
        Trigram gua = chart.Gua.Trigram;
        string primaryDomain = PremiumReadingKeys.DomainForTheme(theme);
        // When the theme maps to overall, only one domain is looked up, so the same overall entry
        // is not read twice. Otherwise overall comes first, then the theme domain.
        string[] primaryDomains = primaryDomain == "overall"
            ? ["overall"]
            : ["overall", primaryDomain];
        AppendDeepSection(sb, "分野別", primaryDomains.Select(d => GuaDomainLibrary.Find(gua, d)));

        // Putting best before worst fixes the print order of the direction readings.
        Direction8[] focusDirections = [chart.BaZhai.Best.Direction, chart.BaZhai.Worst.Direction];
        AppendDeepSection(sb, "方位別", focusDirections.Select(d => GuaDirectionLibrary.Find(gua, d)));

        IReadOnlyList<string> rooms = PremiumReadingKeys.RoomsForDomain(primaryDomain);
        EightStar[] roomStars = [EightStar.ShengQi, EightStar.JueMing];
        // SelectMany pairs each star with every room, star first. With two rooms this gives four
        // lookups in the order Shengqi-room1, Shengqi-room2, JueMing-room1, JueMing-room2.
        AppendDeepSection(sb, "部屋別", roomStars.SelectMany(star => rooms.Select(room => StarRoomLibrary.Find(star, room))));

        AppendYearStarDeepReadings(sb, chart);
        AppendPeriodDeepReadings(sb, chart);
        AppendXuankongPairDeepReadings(sb, chart);
        AppendDeepSection(sb, "住まいの整え方", HomeCareThemeLibrary.ForDomain(primaryDomain));
    }

    /// <summary>今年・来年の流年中宮星（年×九宮）を、いま効く「今年の使い方」として読む。</summary>
    private static void AppendYearStarDeepReadings(StringBuilder sb, FengshuiChart chart)
    {
        // Only the first two annual rows are read, and with none there is no section at all. If
        // rows exist but no entry is found, the heading and blank line are still written.
        List<AnnualRow> annuals = chart.Annuals.Take(2).ToList();
        if (annuals.Count == 0)
        {
            return;
        }

        sb.AppendLine("【中宮星の巡りの深読み】");
        foreach (AnnualRow row in annuals)
        {
            PremiumReadingEntry? entry = AnnualStarGuaLibrary.Find(chart.Gua.Trigram, row.CenterStar);
            if (entry is not null)
            {
                sb.AppendLine($"■{row.Year}年\u3000{entry.Title}");
                sb.AppendLine(entry.Body);
            }
        }
        AppendBlank(sb);
    }

    /// <summary>今の運と入居の運（玄空飛星の旧運）を、三元九運で読む。</summary>
    private static void AppendPeriodDeepReadings(StringBuilder sb, FengshuiChart chart)
    {
        // The base year's period is always listed first.
        var periods = new List<(string Label, int Period)>
        {
            ($"{chart.BaseYear}年の運", PeriodEngine.PeriodForYear(chart.BaseYear)),
        };
        XuankongChart? xk = chart.Xuankong;
        // The move-in period is added only when a flying-star chart exists and its period differs,
        // so one period is never read twice.
        if (xk is not null && xk.Period != periods[0].Period)
        {
            periods.Add(("入居の運", xk.Period));
        }

        sb.AppendLine("【三元九運の深読み】");
        foreach (var (label, period) in periods)
        {
            PremiumReadingEntry? entry = SanyuanPeriodLibrary.Find(period);
            if (entry is not null)
            {
                sb.AppendLine($"■{label}\u3000{entry.Title}");
                sb.AppendLine(entry.Body);
            }
        }
        AppendBlank(sb);
    }

    /// <summary>玄空飛星：向・座・中宮の（山星・向星）組を読む。</summary>
    private static void AppendXuankongPairDeepReadings(StringBuilder sb, FengshuiChart chart)
    {
        XuankongChart? xk = chart.Xuankong;
        if (xk is null)
        {
            return;
        }

        // Palaces are read facing, then sitting, then centre, and that order decides which palace
        // keeps an entry shared by several.
        FlyingStarPalace[] palaces =
        [
            xk.At(xk.FacingMountain.Sector),
            xk.At(xk.SittingMountain.Sector),
            xk.Center,
        ];
        var seen = new HashSet<string>();
        var sections = new List<(string Where, PremiumReadingEntry Entry)>();
        foreach (FlyingStarPalace p in palaces)
        {
            PremiumReadingEntry? entry = XuankongPairLibrary.Find(p.MountainStar, p.FacingStar);
            // HashSet.Add returns false for a key already seen, so two palaces with the same star
            // pair print one section, labelled with the first palace.
            if (entry is not null && seen.Add(entry.Key))
            {
                sections.Add(($"{(p.IsCenter ? "中宮" : p.PositionLabel + "の宮")}（山{p.MountainStar}・向{p.FacingStar}）", entry));
            }
        }

        // Unlike the year and period sections, the heading is left out when nothing was found.
        if (sections.Count == 0)
        {
            return;
        }

        sb.AppendLine("【玄空飛星の深読み】");
        foreach (var (where, entry) in sections)
        {
            sb.AppendLine($"■{where}\u3000{entry.Title}");
            sb.AppendLine(entry.Body);
        }
        AppendBlank(sb);
    }

    /// <summary>null を除いて章を出す。</summary>
    internal static void AppendDeepSection(StringBuilder sb, string topic, IEnumerable<PremiumReadingEntry?> entries)
    {
        // OfType drops null lookups, so an all-null sequence writes nothing, not even the heading.
        List<PremiumReadingEntry> found = entries.OfType<PremiumReadingEntry>().ToList();
        if (found.Count == 0)
        {
            return;
        }

        sb.AppendLine($"【{topic}の深読み】");
        foreach (PremiumReadingEntry e in found)
        {
            sb.AppendLine($"■{e.Title}");
            sb.AppendLine(e.Body);
        }
        AppendBlank(sb);
    }

    internal static void AppendDisclaimer(StringBuilder sb)
    {
        sb.AppendLine("【鑑定にあたって】");
        sb.AppendLine("本鑑定は風水（八宅・玄空飛星）に基づく傾向の整理であり、将来の結果や成果を保証するものではありません。本命卦の年境界（立春／旧正月）や玄空飛星の作盤法には流派差があり、本書は通俗的な代表値で計算しています。最終的な解釈は採用流派の前提を踏まえてお読みください。");
        sb.AppendLine("また本書は、医療・法律・税務・投資・雇用などの専門的判断の代替にはなりません。重要な決定については各分野の専門家にご相談ください。風水はあなたの選択を縛るものではなく、住まいと暮らしを整え、より良い選択をするための地図としてお使いください。");
    }

    private static void AppendBlank(StringBuilder sb)
    {
        sb.AppendLine();
    }
}
