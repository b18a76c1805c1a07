/*
 * Rates each of the eight directions for one month by combining the chart's BaZhai reading with
 * the month board and the year and month hazard directions. A hazard (五黄, 太歳 or 歳破) always
 * overrides the house reading. Otherwise the direction's own auspiciousness decides between 整える
 * and 備える.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Rulesets;

namespace FengshuiPro.Application.Operations;

/// <summary>月盤を重ねた方位ごとの当月判定（無料の月運を超える深いこの月の使い方）。</summary>
public static class MonthlyDeepDirectionJudge
{
    /// <summary>
    /// MonthStar is the month board's value for the direction; it is carried for display and never
    /// affects Verdict or Reason.
    /// </summary>
    public sealed record Row(Direction8 Direction, EightStar Star, int MonthStar, string Verdict, string Reason);

    public static IReadOnlyList<Row> Judge(FengshuiChart chart, AnnualBoardInfo annual, MonthBoardInfo month)
    {
        var rows = new List<Row>();
        foreach (var d in Enum.GetValues<Direction8>())
        {
            var reading = chart.BaZhai.Of(d);
            var ms = month.Board.At(d);
            var hits = new List<string>();
            if (month.FiveYellow == d) hits.Add("五黄");
            if (annual.GrandDuke == d) hits.Add("太歳");
            if (annual.YearBreaker == d) hits.Add("歳破");
            string verdict, reason;
            // Hazards come first, so an auspicious direction that is also 五黄 still gets 控える, and
            // its reason gains 吉方でも; several hazards are joined with ・, as in 太歳・歳破.
            if (hits.Count > 0)
            {
                verdict = "控える";
                reason = string.Join("・", hits) + "の方位。造作・転居は" + (reading.IsAuspicious ? "吉方でも" : "") + "見合わせる";
            }
            else if (reading.IsAuspicious)
            {
                verdict = "整える";
                reason = reading.Star.Kanji() + "の吉方。" + reading.Star.DomainText();
            }
            else
            {
                verdict = "備える";
                reason = reading.Star.Kanji() + "の凶方。水回り・収納に充て長居を避ける";
            }
            rows.Add(new Row(d, reading.Star, ms, verdict, reason));
        }
        return rows;
    }
}
