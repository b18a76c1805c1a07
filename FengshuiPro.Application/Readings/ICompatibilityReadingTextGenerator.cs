using FengshuiPro.Core.Domain;

namespace FengshuiPro.Application.Readings;


/// <summary>
/// 相性鑑定用の読み物生成契約。
/// </summary>
public interface ICompatibilityReadingTextGenerator
{
    /// <summary>A×B の読み物を生成する。</summary>
    string Generate(FengshuiChart chartA, FengshuiChart chartB, FengshuiCompatibilityResult result);
}
