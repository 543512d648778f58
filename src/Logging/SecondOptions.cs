/*
 * Internal period choices from day to year, valued 0 to 3.
 */
namespace Logging
{
    internal enum SecondOptions
    {
        PerDay,
        PerWeek,
        PerMonth,
        PerYear
    }
}
