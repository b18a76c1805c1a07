/*
 * Turns a reading request into a chart: the rule set id is resolved through the catalog (an
 * unknown id throws there), the birth fields become a BirthProfile, and the engine calculates.
 * Execute adds the professional reading text for the request's theme.
 */
using FengshuiPro.Core.Domain;
using FengshuiPro.Core.Services;
using FengshuiPro.Rulesets;
using FortuneKit.Domain;

namespace FengshuiPro.Application.Readings;

/// <summary>鑑定の入力（氏名・生年月日時・性別・流派・テーマ・出生地経度）。</summary>
public sealed record ReadingRequest(
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly BirthTime,
    Gender Gender,
    string RuleSetId,
    string Theme,
    double? BirthLongitudeDegrees = null);

/// <summary>鑑定結果（命盤と鑑定文）。</summary>
public sealed record ReadingResult(FengshuiChart Chart, string ReadingText);

/// <summary>入力から命盤を計算し、鑑定文を添えて返す。</summary>
public sealed class ExecuteReadingUseCase(
    IFengshuiCalculationEngine engine,
    IRuleSetCatalog ruleSets,
    IProfessionalReadingTextGenerator textGenerator)
{
    public FengshuiChart ComputeChart(ReadingRequest request) =>
        engine.Calculate(
            new BirthProfile(request.DisplayName, request.BirthDate, request.BirthTime, request.Gender, request.BirthLongitudeDegrees),
            ruleSets.GetRequired(request.RuleSetId).Profile);

    public ReadingResult Execute(ReadingRequest request)
    {
        var chart = ComputeChart(request);
        return new ReadingResult(chart, textGenerator.Generate(chart, request.Theme));
    }
}
