/*
 * Immutable outcome of writing a difference report, compared by value.
 */
namespace FengshuiPro.Application.Operations;

public sealed record FengshuiDiffPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int EventCount,
    DateTimeOffset CreatedAt,
    string Message);
