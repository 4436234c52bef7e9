// Stands in for the service's utility library (deep-link parsing, launch-source mapping for
// metrics) and for the handoff service's namespace, which the component imports but uses nothing from.
using System;
using System.Web;
using Google.Hpe.Service.V1;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Util
{
    public static class DeepLinkUtil
    {
        public sealed record DeepLink(string DocumentReferrer, string SourcePath);

        /// <summary>
        /// The path of an absolute URL (for a custom scheme, host and path together) and its
        /// "referrer" query parameter; null for a URL that does not parse.
        /// </summary>
        public static DeepLink? ParseDeepLinkFromUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return null;
            }

            string path = uri.Scheme is "http" or "https" ? uri.AbsolutePath : uri.Host + uri.AbsolutePath;
            string referrer = HttpUtility.ParseQueryString(uri.Query)["referrer"] ?? "";
            return new DeepLink(referrer, path);
        }
    }

    public static class LaunchSourceExtensions
    {
        /// <summary>The metrics value of the same name; Unspecified (0) for a source metrics has no name for.</summary>
        public static LaunchGameSource ToMetricsLaunchGameSource(this LaunchGameRequest.Types.LaunchSource source) =>
            Enum.TryParse(source.ToString(), out LaunchGameSource value) ? value : default;
    }
}

namespace Google.Play.Games.Service.Handoff
{
    internal static class HandoffNamespace
    {
    }
}
