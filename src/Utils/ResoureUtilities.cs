using System;
using System.IO;
using System.Linq;

namespace Elnerex.Wildcat.RestClient.Utils
{
    public static class ResoureUtilities
    {
        /// <summary>
        /// A new stream of this assembly's embedded file with the given name (the caller disposes it),
        /// or null when there is none.
        /// </summary>
        public static Stream GetEmbeddedResourceStream(string fileName)
        {
            var assembly = typeof(ResoureUtilities).Assembly;
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            return name == null ? null : assembly.GetManifestResourceStream(name);
        }
    }
}
