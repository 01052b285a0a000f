/*
 * Direction for rounding a value: up, down, or to the nearest.
 */
namespace Knock.Tools.Extensions
{
    public enum RoundingDirection
    {
        up,
        down,
        nearest
    }
}
