/*
 * Array-shape codes: 1 is one dimension, 0 one or more, and negatives mark scalar or mixed shapes.
 */
namespace LibUA.Core
{
    public enum ValueRank
    {
        OneOrMoreDimensions = 0,
        OneDimension = 1,
        Scalar = -1,
        Any = -2,
        ScalarOrOneDimension = -3
    }
}
