/*
 * Declares the comparison operators, aggregations and duration units used by monitor rules.
 * Between and NotBetween compare against two operands. Of the three enums, only the last two have
 * a None member at 0.
 */
namespace Knock.Enums.Monitor
{
    public enum ComparisonOperatorEnum
    {
        Equal = 1,
        NotEqual = 2,
        LessThan = 3,
        LessOrEqual = 4,
        GreaterThan = 5,
        GreaterOrEqual = 6,
        Between = 7,
        NotBetween = 8,
    }

    public enum AggregationEnum
    {
        None=0,
        Average=1,
        Maximum=2,
        Minimum=3,
        Sum=4
    }

    public enum DurationTypeEnum
    {
        None=0,
        Times=1,
        Minutes=2,
        Hours=3,
        Days=4
    }
}
