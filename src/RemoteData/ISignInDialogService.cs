/*
 * A sign-in dialog service that starts site navigation and raises Idle.
 */
using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface ISignInDialogService
    {
        event EventHandler Idle;

        void StartSiteNavigation();
    }
}
