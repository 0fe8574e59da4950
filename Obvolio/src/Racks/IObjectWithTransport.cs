/*
 * Contract for an object with its own Core.Transport, id and display name, notified on gaining or
 * losing master.
 */
namespace Obvolio.Racks
{
    public interface IObjectWithTransport
    {
        Core.Transport GetTransport();

        string GetTransportId();

        string GetTransportDisplayName();

        void OnSetMaster();

        void OnLostMaster();
    }
}
