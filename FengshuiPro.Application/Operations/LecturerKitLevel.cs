/*
 * Two lecturer kit levels, numbered explicitly upward from zero.
 */
namespace FengshuiPro.Application.Operations;

/// <summary>講師キットの難易度。</summary>
public enum LecturerKitLevel
{
    Beginner = 0,
    Intermediate = 1,
}
