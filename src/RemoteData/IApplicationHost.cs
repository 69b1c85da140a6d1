/*
 * Gives remote data code access to the host application's native window handle, a reader-mode flag
 * and the current license.
 */
using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IApplicationHost
    {
        IntPtr      HostHWND { get; }
        bool        IsReader { get; }
        IApplicationLicense     License { get; }
    }
}
