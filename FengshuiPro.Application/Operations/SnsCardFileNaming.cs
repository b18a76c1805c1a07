/*
 * Turns a card's template, date, size and colour theme into a fixed-pattern PNG file name, each
 * choice mapped to a lowercase slug.
 */
namespace FengshuiPro.Application.Operations;

public static class SnsCardFileNaming
{
    public static string BuildFileName(
        SnsCardTemplateKind template,
        DateOnly date,
        SnsCardSizeKind size,
        SnsCardColorThemeKind colorTheme)
    {
        // Unrecognised template or theme values fall back to the first slug, so a name is always
        // produced.
        var templatePart = template switch
        {
            SnsCardTemplateKind.TodayDirections => "today-directions",
            SnsCardTemplateKind.GuaGuide => "gua-guide",
            SnsCardTemplateKind.MonthlyFlow => "monthly-flow",
            _ => "today-directions",
        };

        var sizePart = size == SnsCardSizeKind.Portrait ? "portrait" : "square";
        var themePart = colorTheme switch
        {
            SnsCardColorThemeKind.White => "white",
            SnsCardColorThemeKind.Forest => "forest",
            SnsCardColorThemeKind.Kinari => "kinari",
            _ => "white",
        };

        // The date is written as eight digits, year then month then day, so names sort by date
        // within one template.
        return $"sns_{templatePart}_{date:yyyyMMdd}_{sizePart}_{themePart}.png";
    }
}
