/*
 * One-method contract that generates a professional reading from a chart and a theme string.
 */
using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Readings;


/// <summary>
/// プロ向け個人鑑定の読み物生成契約。
/// </summary>
public interface IProfessionalReadingTextGenerator
{
    string Generate(FengshuiChart chart, string theme);
}
