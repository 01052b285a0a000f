/*
 * Supplies primary and secondary connection strings; the secondary request can state it follows a
 * connection failure.
 */
namespace Knock.Tools {
    public interface IConnectionFaultPolicy {
        string GetConnectionString();
        string GetSecondaryConnection(bool dueToConnectionFailure = false);
    }
}
