/*
 * Choices for date normalization: none, or at second or minute granularity.
 */
namespace Knock.Tools.Extensions
{
    public enum DateNormalizationType
    {
        None,
        Second,
        Minute
    }
}
