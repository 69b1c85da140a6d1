/*
 * Implemented by view models that need to ask the dialog hosting them to close.
 */
using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IDialogResultViewModel
    {
        event EventHandler<RequestCloseDialogEventArgs> RequestCloseDialog;
    }
}
