using System;

namespace Mivolix.Action
{
    /// <summary>
    /// The application's sign-in registration and the service addresses it talks to.
    /// </summary>
    public static class GraphConfig
    {
        /// <summary> Application (client) id registered for sign-in </summary>
        public const string ClientId = "a6fbe489-64d4-4e28-822f-572a02cf32a7";

        /// <summary> Redirect address that ends the sign-in in the browser window </summary>
        public const string RedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

        /// <summary>
        /// Graph service base address; the environment variable ONEDRIVE_GRAPH_URL points it elsewhere.
        /// </summary>
        public static string GraphUrl
        {
            get { return Environment.GetEnvironmentVariable("ONEDRIVE_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0"; }
        }

        /// <summary>
        /// Sign-in service address; the environment variable ONEDRIVE_LOGIN_URL points it elsewhere.
        /// </summary>
        public static string LoginUrl
        {
            get { return Environment.GetEnvironmentVariable("ONEDRIVE_LOGIN_URL") ?? "https://login.microsoftonline.com/common/oauth2"; }
        }
    }
}
