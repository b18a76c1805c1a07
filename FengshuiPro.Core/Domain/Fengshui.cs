/*
 * Declares the fixed vocabularies of the domain as enums. Helpers elsewhere read their ordinal
 * values, so member order is part of the contract.
 */
namespace FengshuiPro.Core.Domain;

public enum Trigram { Kan, Kun, Zhen, Xun, Qian, Dui, Gen, Li }
public enum FiveElement { Wood, Fire, Earth, Metal, Water }
public enum Direction8 { North, Northeast, East, Southeast, South, Southwest, West, Northwest }
/// <summary>
/// Order matters: IsAuspicious treats the first four members as auspicious.
/// </summary>
public enum EightStar { ShengQi, TianYi, YanNian, FuWei, HuoHai, LiuSha, WuGui, JueMing }
public enum LifeGroup { East, West }
/// <summary>
/// Each axis has two values; the files name them under several names, kept here as aliases.
/// </summary>
public enum GenderRule
{
    ByGender, MaleFormulaForBoth,
    MaleTenMinusXFemaleFivePlusX = ByGender, GenderDifferentiated = ByGender, SeparateByGender = ByGender,
    FromEnum = ByGender, PhysiognomyNoAdjust = ByGender,
    MaleRuleBoth = MaleFormulaForBoth, MaleAllForward = MaleFormulaForBoth,
}
public enum YearBoundaryMode
{
    Lichun, LunarNewYear,
    LichunSolarYear = Lichun, LiChun = Lichun, SetsuBun = Lichun, ChineseNewYear = LunarNewYear,
}
public enum PeriodBoundaryMode
{
    Lichun, Gregorian,
    LichunSolarTerm = Lichun, SetsuBun = Lichun, SolarTerm = Lichun, PeriodStart = Lichun,
    CalendarYear = Gregorian, GregorianNewYear = Gregorian, SolarYear = Gregorian,
}
public enum XuankongPlateMode
{
    XiaGua, TiGua,
    BelowMountainTibetan = XiaGua, ShiaGuaPlate = XiaGua, UpperPlate = XiaGua, Ruling = XiaGua, PeriodDominant = XiaGua,
    BelowMountainTibeStandingMixed = TiGua, TiGuaPlate = TiGua, FacingDominant = TiGua,
}

/// <summary>
/// Ordinals 0 to 11 index BranchNames.
/// </summary>
public enum EarthBranch { 子, 丑, 寅, 卯, 辰, 巳, 午, 未, 申, 酉, 戌, 亥 }
public enum HeavenStem { 甲, 乙, 丙, 丁, 戊, 己, 庚, 辛, 壬, 癸 }

public enum FortuneRank
{
    GreatestLuck, GreatLuck, MiddleLuck, SmallLuck,
    SmallMisfortune, MiddleMisfortune, GreatMisfortune, GreatestMisfortune
}
