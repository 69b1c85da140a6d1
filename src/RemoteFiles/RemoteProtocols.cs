/*
 * The protocol used to reach a remote file store. None is 0 and is therefore the default.
 */
namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    public enum RemoteProtocols
    {
        None = 0,
        WebDav = 1,
        Sharepoint = 2,
    }
}
