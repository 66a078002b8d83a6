using System;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// The server the client talks to now (API base URL from the ServerUrl setting);
    /// RcsMgr resolves the resource URLs against it.
    /// </summary>
    public class ServerEnvironment
    {
        public string serverUrl;

        public static ServerEnvironment get()
        {
            ServerEnvironment env = new ServerEnvironment();
            env.serverUrl = StateWatcher.getServerUrl(true);
            return env;
        }

        public string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            Uri absolute;
            // Absolute non-file URLs are kept as they are. Values that parse as file URIs are
            // treated as paths on the server.
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && !absolute.IsFile)
                return url;

            Uri baseUri;
            if (string.IsNullOrEmpty(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out baseUri))
                return url;

            // The leading '/' is dropped so the path goes under the base path. Example:
            // ".../api/v14/" plus "/books" gives ".../api/v14/books", not the host root. This
            // relies on serverUrl ending with '/'.
            return new Uri(baseUri, url.TrimStart('/')).ToString();
        }
    }
}
