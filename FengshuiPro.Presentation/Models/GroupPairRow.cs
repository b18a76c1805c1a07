/*
 * Immutable row pairing two names with an integer score and label text.
 */
namespace FengshuiPro.Presentation.Models;

public sealed record GroupPairRow(
    string NameA,
    string NameB,
    int Score,
    string Label);
