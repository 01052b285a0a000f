/*
 * Result of an email verification, with the functions now available.
 */
namespace Profiler.Models
{
    public class EmailVerificationResponse : ResponseBase, IFunctionTypes
    {
        public AvailableFunctionType FunctionType { get; set; }
    }
}
