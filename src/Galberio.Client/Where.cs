namespace Galberio.Client
{
    /// <summary>
    /// Where the server is. The account and battle addresses are both built from <see cref="Server"/>.
    /// </summary>
    public static class Where
    {
        /// <summary>HTTP base, with a trailing slash, for the account service.</summary>
        public static string Http => $"http://{Server}/";

        /// <summary>WebSocket endpoint for Battles.</summary>
        public static string Battle => $"ws://{Server}/battle";

        /// <summary>Host and port of the server; starts on the local machine.</summary>
        public static string Server = "localhost:5199";
    }
}
