/*
 * Starts and stops an interval that calls back the given EventHandler, used while the
 * invalid-license dialog is shown.
 */
using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IInvalidLicenseDialogService
    {
        void        StartLicenseUpdateInterval(EventHandler updateUandler);
        void        StopLicenseUpdateInterval();
    }
}
