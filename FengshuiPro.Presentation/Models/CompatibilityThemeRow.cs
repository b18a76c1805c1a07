/*
 * Immutable row pairing a theme with an integer score, grade text and point text.
 */
namespace FengshuiPro.Presentation.Models;

public sealed record CompatibilityThemeRow(
    string Theme,
    int Score,
    string Grade,
    string Point);
