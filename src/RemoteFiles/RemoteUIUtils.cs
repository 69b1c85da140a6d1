namespace Elnerex.Wildcat.RestClient.RemoteFiles
{
    public static class RemoteUIUtils
    {
        /// <summary>
        /// Milliseconds before a sign-in or progress form shows itself, so that quick work shows no window.
        /// </summary>
        public static int LoginVisibilityDelay => 1000;
    }
}
