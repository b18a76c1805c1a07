/*
 * Small immutable records that carry a theme choice with its label, and the texts of one direction
 * row.
 */
using FortuneKit.Presentation;
using FengshuiPro.Core;

namespace FengshuiPro.Presentation.ViewModels;

public sealed record PresentationThemeOption(PresentationTheme Theme, string Label);

public sealed record PresentationDirectionRow(string Direction, string Star, string Rank, string Domain);
