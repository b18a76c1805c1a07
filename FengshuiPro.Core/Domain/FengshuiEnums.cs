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
public enum GenderRule { ByGender, MaleFormulaForBoth }
public enum YearBoundaryMode { Lichun, LunarNewYear }
public enum PeriodBoundaryMode { Lichun, Gregorian }
public enum XuankongPlateMode { XiaGua, TiGua }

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
