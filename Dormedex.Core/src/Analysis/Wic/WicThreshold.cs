/*
 * Three WIC threshold levels with fixed values, from Easy at zero through Standard at one to
 * Strict at two.
 */
namespace Dormedex.Core.Analysis.Wic
{
    public enum WicThreshold
    {
        Easy = 0,
        Standard = 1,
        Strict = 2,
    }
}
