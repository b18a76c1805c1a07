using System;
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Domain;

namespace FengshuiPro.Core.Domain;

/// <summary>計算に要る“ひとつ分の生年月日情報”。</summary>
/// <param name="BirthLongitudeDegrees">出生地の経度（真太陽時補正に使う。省略可）。</param>
public sealed record BirthProfile(
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly BirthTime,
    Gender Gender,
    double? BirthLongitudeDegrees = null);

/// <summary>
/// 計算ルールの束。既定は「八宅＋玄空」で広く使われている流儀。
/// 切替えた時は結果にラベルで記載し、イベント単位で一つに固定すること。
/// </summary>
public sealed record CalculationProfile(
    string RuleSetId,
    string DisplayName,
    YearBoundaryMode YearBoundary = YearBoundaryMode.Lichun,
    GenderRule GenderRule = GenderRule.ByGender,
    XuankongPlateMode XuankongPlate = XuankongPlateMode.XiaGua,
    PeriodBoundaryMode PeriodBoundary = PeriodBoundaryMode.Lichun)
{
    /// <summary>
    /// 計算ルールの“署名”。保存時に確定スナップショットへ添え、再計算で
    /// ルール変更を検知して上書きを止めるのに使う（結果の信頼性の要石）。
    /// ここに含めるのは結果を変え得る軸だけにする。
    /// </summary>
    public string RulesetSignature =>
        $"fengshui.v1;year={YearBoundary};gender={GenderRule};xk={XuankongPlate};period={PeriodBoundary}";
}

/// <summary>
/// 本命卦（八宅の生卦）。1作品1本が原則だが、用途ごとに複数並立させる前提で
/// 「本命／後天洛書の参考 など」と使う場所をラベルで明示する。
/// </summary>
public sealed record BenmingGua(
    int KuaNumber,
    Trigram Trigram,
    Direction8 HomeDirection,
    FiveElement Element,
    LifeGroup Group,
    Gender Gender,
    int EffectiveYear,
    string BoundaryNote)
{
    /// <summary>“1・坎（北）／東四命”のような短いラベル。</summary>
    public string Label => $"{KuaNumber}・{Trigram.Kanji()}（{HomeDirection.Kanji()}）／{Group.Label()}";
}

/// <summary>
/// 方位ひとつ分の読み。
/// 「この星がどこに回ったか」を一つ一つ記録する。
/// </summary>
public sealed record DirectionReading(Direction8 Direction, EightStar Star)
{
    /// <summary>吉星かどうか。</summary>
    public bool IsAuspicious => Star.IsAuspicious();
    /// <summary>ラベル表示用。</summary>
    public string Label => $"{Direction.Kanji()}：{Star.Kanji()}（{Star.RankLabel()}）";
}

/// <summary>
/// 八宅の方位吉凶図。
/// 本命卦と、8方位それぞれに回った星を束ねて持つ。
/// </summary>
public sealed record BaZhaiChart(
    BenmingGua Gua,
    IReadOnlyList<DirectionReading> Directions)
{
    /// <summary>この方位がどの星を受けたか。</summary>
    public DirectionReading Of(Direction8 d) => Directions.First(x => x.Direction == d);

    /// <summary>吉方の根拠の中心となる方位（生気＝四大吉星の筆頭）。</summary>
    public DirectionReading Best => Directions.First(x => x.Star == EightStar.ShengQi);

    /// <summary>凶の根拠の中心となる方位（絶命＝四大凶星の大凶）。</summary>
    public DirectionReading Worst => Directions.First(x => x.Star == EightStar.JueMing);

    /// <summary>四吉方（生気・延年・伏位・天医）を吉度の順に並べたもの。</summary>
    public IReadOnlyList<DirectionReading> FourAuspicious =>
        Directions.Where(x => x.Star.IsAuspicious()).OrderBy(x => x.Star.Rank()).ToList();

    /// <summary>四大凶方（絶命・五鬼・六殺・禍害）を凶度の順に並べたもの。</summary>
    public IReadOnlyList<DirectionReading> FourInauspicious =>
        Directions.Where(x => !x.Star.IsAuspicious()).OrderByDescending(x => x.Star.Rank()).ToList();
}
