using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Arguments of the request to close the owning dialog.
    /// </summary>
    public class RequestCloseDialogEventArgs : EventArgs
    {
        /// <summary>
        /// True means the dialog finished with an accepted result.
        /// </summary>
        public RequestCloseDialogEventArgs(bool dialogresult)
        {
            DialogResult = dialogresult;
        }

        public bool DialogResult { get; set; }
    }
}
