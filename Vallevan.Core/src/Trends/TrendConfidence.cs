/*
 * Three confidence levels for trend results, ascending from Low to High.
 */
namespace Vallevan.Core.Trends;

public enum TrendConfidence
{
    Low,
    Medium,
    High
}
