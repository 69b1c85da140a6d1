/*
 * A generic tree node holding a value and a list of child nodes. The list starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    class JiraNode<T> where T : class
    {
        internal List<JiraNode<T>> SubNodes { get; set; } = new List<JiraNode<T>>();
        internal T Value { get; set; }
    }
}
