using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// The server the client talks to now (API base URL from the ServerUrl setting) and the school servers;
    /// RcsMgr resolves the resource URLs against it.
    /// </summary>
    public class ServerEnvironment
    {
        public string serverUrl;
        public List<string> schoolUrls;

        public static ServerEnvironment get()
        {
            ServerEnvironment env = new ServerEnvironment();
            env.serverUrl = StateWatcher.getServerUrl(true);
            env.schoolUrls = RcsMgr.GetSchoolUrls();
            return env;
        }

        public string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && !absolute.IsFile)
                return url;

            Uri baseUri;
            if (string.IsNullOrEmpty(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out baseUri))
                return url;

            return new Uri(baseUri, url.TrimStart('/')).ToString();
        }
    }
}
