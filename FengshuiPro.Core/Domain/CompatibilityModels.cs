/*
 * Immutable result records for a couple reading, one type per section of the compatibility output.
 */
namespace FengshuiPro.Core.Domain;

public sealed record CompatibilityRelation(string Category, string Relation, string Target, string Note);
public sealed record CompatibilityScoreRow(string Theme, int Score, string Grade, string Point);

/// <summary>
/// Keeps the star in each direction, A to B and B to A, with one overall verdict.
/// </summary>
public sealed record PeiGuaMatch(EightStar StarAtoB, EightStar StarBtoA, bool IsAuspicious);

public sealed record SharedDirections(
    IReadOnlyList<Direction8> Auspicious,
    IReadOnlyList<Direction8> Inauspicious);
