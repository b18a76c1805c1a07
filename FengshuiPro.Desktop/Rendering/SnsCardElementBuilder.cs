/*
 * Builds a social-media card as a tree of plain WPF elements at a given width and height. Build
 * picks the theme brushes, asks FengshuiSnsContentBuilder for the chosen template's content
 * record, and hands that record to one of three layout methods. Each layout method stacks centred
 * text blocks in a fixed-width panel. That panel sits in a shrink-only Viewbox in the star row of
 * a two-row grid, and the auto row below it holds the signature footer. Font sizes and vertical
 * margins scale with the card's width and height, and every text block passes through one helper
 * that enforces a minimum font size of 10.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FengshuiPro.Application.Operations;
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Desktop.Rendering;

/// <summary>SNSカードの読み物テンプレを素のWPF要素で組み立てる。</summary>
public static class SnsCardElementBuilder
{
    /// <summary>
    /// An unknown template value falls through to an empty StackPanel, which leaves a card with
    /// only its background and footer.
    /// </summary>
    public static FrameworkElement Build(IFengshuiCalculationEngine engine, FengshuiChart chart, SnsCardTemplateKind template,
        DateOnly date, SnsCardColorThemeKind theme, PractitionerProfile profile, double width, double height)
    {
        var (bg, fg, muted) = ThemeColors(theme);
        // Side padding is 7% of the width. A 1080-wide card gets 75.6 on each side, so the content
        // column is 928.8 wide.
        var pad = width * 0.07;

        var root = new Grid { Width = width, Height = height, Background = bg };
        // Row 0 takes whatever height the footer leaves; row 1 sizes to the footer, which sits
        // outside the Viewbox and is never scaled.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        FrameworkElement content = template switch
        {
            SnsCardTemplateKind.TodayDirections => BuildToday(FengshuiSnsContentBuilder.BuildTodayDirections(chart, engine, date), fg, muted, width, height, pad),
            SnsCardTemplateKind.GuaGuide => BuildGuaGuide(FengshuiSnsContentBuilder.BuildGuaGuide(chart), fg, muted, width, height, pad),
            SnsCardTemplateKind.MonthlyFlow => BuildMonthly(FengshuiSnsContentBuilder.BuildMonthlyFlow(chart, engine, date), fg, muted, width, height, pad),
            _ => new StackPanel()
        };

        // 本文はViewboxで包み、比率を保ったまま本文欄に収める。
        var scalable = WrapToFit(content);
        Grid.SetRow(scalable, 0);
        root.Children.Add(scalable);

        var footer = BuildFooter(profile, fg, muted, pad);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>本文が枠からはみ出して切れないよう、縮小方向のみ・比率維持で収める。</summary>
    private static Viewbox WrapToFit(FrameworkElement content)
    {
        // Content shorter than the body row keeps its natural size. Taller content is scaled on
        // both axes together, so the text narrows as well as shortens.
        return new Viewbox { Child = content, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
    }

    /// <summary>
    /// Each theme yields background, main-text and muted-text brushes; any unlisted theme falls
    /// back to a white background with dark text.
    /// </summary>
    private static (Brush Bg, Brush Fg, Brush Muted) ThemeColors(SnsCardColorThemeKind theme) => theme switch
    {
        SnsCardColorThemeKind.Forest => (Brush(31,58,51), Brushes.White, Brush(184,207,200)),
        SnsCardColorThemeKind.Kinari => (Brush(243,235,221), Brush(31,36,48), Brush(124,115,99)),
        _ => (Brushes.White, Brush(31,36,48), Brush(107,114,128))
    };

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(System.Windows.Media.Color.FromRgb(r, g, b));

    /// <summary>
    /// The content column is the card width minus padding on both sides, and it is centred in the
    /// space the Viewbox gives it.
    /// </summary>
    private static StackPanel Panel(double width, double pad) => new()
    {
        Width = width - pad * 2,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center
    };

    /// <summary>
    /// Stacks the date heading, the gua label, the day's mark and branch headline, a note, one line
    /// per usable direction, and the avoid line. For example, the headline is 0.120 × 1080 ≈ 129.6
    /// on a 1080-wide card.
    /// </summary>
    private static FrameworkElement BuildToday(SnsTodayDirectionsCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var panel = Panel(width, pad);
        panel.Children.Add(Text($"{card.Date:yyyy年M月d日}の吉方位", width * 0.046, muted, TextAlignment.Center));
        panel.Children.Add(Text(card.GuaLabel, width * 0.034, muted, TextAlignment.Center, margin: new Thickness(0, height * 0.010, 0, 0)));
        // A "・" mark is shown as a long dash; every other mark passes through unchanged.
        var mark = card.Mark == "・" ? "―" : card.Mark;
        panel.Children.Add(Text($"{mark}　{card.Branch}の日", width * 0.120, fg, TextAlignment.Center, bold: true,
            margin: new Thickness(0, height * 0.030, 0, 0)));
        panel.Children.Add(Text(card.MarkNote, width * 0.03, muted, TextAlignment.Center, wrap: true,
            margin: new Thickness(0, height * 0.010, 0, height * 0.030)));
        // With no usable directions, a fixed notice stands in for the list and the loop below adds
        // nothing.
        if (card.UsableDirections.Count == 0)
        {
            panel.Children.Add(Text("今月は吉方がすべて控える方位に重なります", width * 0.040, fg, TextAlignment.Center, bold: true, wrap: true));
        }
        foreach (var d in card.UsableDirections)
        {
            // Direction lines use fixed 4-unit margins rather than height-scaled ones.
            panel.Children.Add(Text($"{d.Direction}　{d.StarName}　{d.Domain}", width * 0.04, fg, TextAlignment.Center, bold: true, wrap: true, margin: new Thickness(0, 4, 0, 4)));
        }
        panel.Children.Add(Text(card.AvoidLine, width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.030, 0, 0)));
        return panel;
    }

    /// <summary>
    /// Stacks the heading, a large gua label, and a group-and-element line. Each auspicious entry
    /// then adds a bold direction-and-star line and a wrapped domain line, and the caution line
    /// comes last.
    /// </summary>
    private static FrameworkElement BuildGuaGuide(SnsGuaGuideCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var panel = Panel(width, pad);
        panel.Children.Add(Text("本命卦ガイド　四吉方", width * 0.046, muted, TextAlignment.Center));
        panel.Children.Add(Text(card.GuaLabel, width * 0.080, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.020, 0, 0)));
        panel.Children.Add(Text(card.GroupLabel + "・五行 " + card.ElementLabel, width * 0.034, muted, TextAlignment.Center, margin: new Thickness(0, height * 0.010, 0, height * 0.035)));
        foreach (var line in card.Auspicious)
        {
            panel.Children.Add(Text($"{line.Direction}　{line.StarName}", width * 0.060, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, 6, 0, 0)));
            panel.Children.Add(Text(line.Domain, width * 0.03, muted, TextAlignment.Center, wrap: true));
        }
        panel.Children.Add(Text(card.CautionLine, width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.035, 0, 0)));
        return panel;
    }

    /// <summary>
    /// Stacks the heading and the month title, then the nine-cell star grid, the five-yellow
    /// direction line and the usable-directions line.
    /// </summary>
    private static FrameworkElement BuildMonthly(SnsMonthlyFlowCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var panel = Panel(width, pad);
        panel.Children.Add(Text("今月の流月九星盤", width * 0.046, muted, TextAlignment.Center));
        panel.Children.Add(Text(card.MonthTitle, width * 0.050, fg, TextAlignment.Center, bold: true,
            margin: new Thickness(0, height * 0.010, 0, height * 0.030)));

        var grid = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        // Builds three rows and three fixed columns of 26% width each; a 1080-wide card gets 280.8
        // per column, 842.4 in all, inside its 928.8 column.
        for (var i = 0; i < 3; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width * 0.26) });
        }
        // Labels fill the grid row by row, so index 5 lands in row 1, column 2. Index 4 is the
        // centre cell and the only one set in bold.
        for (var index = 0; index < card.CellLabels.Count; index++)
        {
            var cell = new Border
            {
                BorderBrush = muted,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(3),
                Padding = new Thickness(6, 12, 6, 12),
                Child = Text(card.CellLabels[index], width * 0.030, fg, TextAlignment.Center, bold: index == 4, wrap: true)
            };
            Grid.SetRow(cell, index / 3);
            Grid.SetColumn(cell, index % 3);
            grid.Children.Add(cell);
        }
        panel.Children.Add(grid);

        panel.Children.Add(Text("五黄の方位　" + card.FiveYellowLabel, width * 0.032, fg, TextAlignment.Center, bold: true,
            margin: new Thickness(0, height * 0.030, 0, 0)));
        panel.Children.Add(Text(card.UsableLine, width * 0.030, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, 6, 0, 0)));
        return panel;
    }

    /// <summary>
    /// The footer keeps the content's side padding plus the same padding below. It has a faint top
    /// rule and a fixed font size of 22 that does not scale with the card.
    /// </summary>
    private static FrameworkElement BuildFooter(PractitionerProfile profile, Brush fg, Brush muted, double pad)
    {
        var panel = new StackPanel { Margin = new Thickness(pad, 0, pad, pad) };
        panel.Children.Add(new Border { BorderBrush = muted, BorderThickness = new Thickness(0, 1, 0, 0), Opacity = 0.4, Margin = new Thickness(0, 0, 0, 10) });
        // With a blank practitioner name only the brand shows; otherwise the brand and name are
        // joined by a full-width space.
        var name = string.IsNullOrWhiteSpace(profile.PractitionerName) ? profile.Brand : profile.Brand + "　" + profile.PractitionerName;
        panel.Children.Add(Text(name, 22, fg, TextAlignment.Center, bold: true));
        return panel;
    }

    /// <summary>
    /// With no margin given, the block gets a zero margin, and it does not wrap unless asked to.
    /// The font size never drops below 10: on a 200-wide card, 0.026 × 200 = 5.2 is raised to 10.
    /// </summary>
    private static TextBlock Text(string text, double fontSize, Brush foreground, TextAlignment alignment,
        bool bold = false, bool wrap = false, Thickness? margin = null) => new()
    {
        Text = text, FontSize = Math.Max(10, fontSize), Foreground = foreground, TextAlignment = alignment,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, Margin = margin ?? default, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
    };
}
