using FengshuiPro.Core.Domain;
using FortuneKit.Application.Operations;

namespace FengshuiPro.Application.Operations;

/// <summary>SNSカード出力要求。</summary>
public sealed record SnsCardExportRequest(
    SnsCardTemplateKind Template,
    FengshuiChart ReferenceChart,
    DateOnly Date,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    PractitionerProfile? Profile,
    string OutputDirectory);

/// <summary>SNSカード出力結果。</summary>
public sealed record SnsCardExportResult(
    string OutputPath,
    int Width,
    int Height,
    long FileSizeBytes);
