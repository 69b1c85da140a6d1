/*
 * Callbacks through which the network layer reports changes in network availability and,
 * separately, how long there has been no network.
 */
namespace Elnerex.Wildcat.Network
{
    public interface INetworkNotificationCallbacks
    {
        void OnNetworkAvailabilityChanged(bool isAvailable);
        void OnNoNetworkTimer(double noNetworkInterval);
    }
}
