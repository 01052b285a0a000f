/*
 * Carries the connection id sent with a user event.
 */
namespace DevDash.Models
{
    public class UserEventData
    {
        public string connectionid { get; set; }
    }
}
