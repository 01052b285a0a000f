/*
 * Request body for activating a trial; it has no fields.
 */
namespace Profiler.Models
{
    public class ActivateTrialRequest
    {
    }
}
