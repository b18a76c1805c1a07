/*
 * Immutable row of four text fields (category, relation, target and note) with value-based
 * equality.
 */
namespace FengshuiPro.Presentation.Models;

public sealed record CompatibilityRelationRow(
    string Category,
    string Relation,
    string Target,
    string Note);
