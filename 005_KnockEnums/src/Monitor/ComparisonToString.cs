/*
 * Turns a comparison operator into a composite format string meant for string.Format.
 */
namespace Knock.Enums.Monitor
{
    public static class ComparisonToString
    {
        /// <summary>
        /// The returned string has "{0}" and "{1}" placeholders. For example,
        /// string.Format(ComparisonOperatorEnum.LessThan.getShortStringFormat(), 80) gives "&lt;
        /// 80". Between needs two arguments, giving "between 10 and 20", and string.Format throws
        /// FormatException if only one is supplied. Any value without a case, such as
        /// (ComparisonOperatorEnum)0, falls to the default and formats like Equal.
        /// </summary>
        public static string getShortStringFormat(this ComparisonOperatorEnum val)
        {
            switch (val)
            {
                case ComparisonOperatorEnum.Equal:
                    return "= {0}";
                case ComparisonOperatorEnum.NotEqual:
                    return "!= {0}";
                case ComparisonOperatorEnum.LessThan:
                    return "< {0}";
                case ComparisonOperatorEnum.LessOrEqual:
                    return "<= {0}";
                case ComparisonOperatorEnum.GreaterThan:
                    return "> {0}";
                case ComparisonOperatorEnum.GreaterOrEqual:
                    return ">= {0}";
                case ComparisonOperatorEnum.Between:
                    return "between {0} and {1}";
                case ComparisonOperatorEnum.NotBetween:
                    return "not between {0} and {1}";
                default:
                    return "= {0}";
            }
        }
    }
}
