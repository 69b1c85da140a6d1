/*
 * A WebDAV property with a name, namespace and value, plus a separate decoded reading of the
 * value.
 */
namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    public interface IWebDavProperty
    {
        string GetDecodedValue();
        string GetName();
        void SetName(string name);
        void SetNamespace(string nameSpace);
        string GetValue();
        void SetValue(string value);
    }
}
