/*
 * Client for a release server's builds API, used to choose and verify updates. Every URL comes
 * from BuildUri, which targets one product, passes the current version and three channel tags, and
 * can name one build. GetAvailableVersions lists a channel's versions, StillPublished checks a
 * version against that list, StillHeld asks whether a single build is not hidden, and
 * GetRecommendedUpdate picks a target version and fetches its details. A 404 means not available
 * and gives false or null; other HTTP errors propagate.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Nordalix.AutoUpdate.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nordalix.AutoUpdate.ReleaseInfo {
    /// <summary>
    /// Access the release information APIs.
    /// </summary>
    public class Api {
        private readonly Uri _baseUrl;
        /// <summary>
        /// When set, bounds both the wait for a response and each stream read for requests built by
        /// CreateSearchRequest; null keeps the framework defaults.
        /// </summary>
        private readonly TimeSpan? _timeout;

        private static readonly ILogger Log = LoggerFactory.Instance.GetLogger(typeof(Api).FullName);

        /// <summary>
        /// Initializes a new instance of the <see cref="Api"/> class.
        /// </summary>
        public Api(string apiUrl, TimeSpan? timeout = null) {
            _baseUrl = new Uri(apiUrl);
            _timeout = timeout;
        }

        /// <summary>
        /// Creates a new searchrequest. Sets required headers according to GETRelease api.
        /// </summary>
        /// <returns>Return webrequest.</returns>
        private HttpWebRequest CreateSearchRequest(Uri uri) {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Accept = "application/json";
            request.AllowAutoRedirect = true;
            // A 30-second TimeSpan, for example, becomes 30000 ms for both limits.
            if (_timeout.HasValue) {
                // request.Timeout is in ms, _timeout is a TimeSpan
                request.Timeout = (int)_timeout.Value.TotalMilliseconds;
                request.ReadWriteTimeout = (int)_timeout.Value.TotalMilliseconds;
            }
            return request;
        }

        /// <summary>
        /// Forms a GET request url for API GETRelease calls.
        /// </summary>
        /// <returns>Return a GET request url.</returns>
        private Uri BuildUri(string channel, string product, Version currentVersion, string version = "") {
            // For channel stable and current version 2.3.1 the tags are stable, stable-2 and
            // stable-2-3, each sent as its own tag parameter.
            string[] tags = {
                channel,
                $"{channel}-{currentVersion.Major}",
                $"{channel}-{currentVersion.Major}-{currentVersion.Minor}"
            };

            version = (version ?? "").Trim();
            if (version != "") {
                version += "/";
            }

            // Product My App encodes as My+App; the relative path resolves against _baseUrl, which
            // loses its last path segment unless it ends with a slash.
            return new Uri(_baseUrl,
                           $"api/v1/builds/{System.Web.HttpUtility.UrlEncode(product)}/versions/{version}" +
                           $"?currentVersion={System.Web.HttpUtility.UrlEncode(currentVersion.ToString())}" +
                           string.Join("", tags.Select(item => "&tag=" + System.Web.HttpUtility.UrlEncode(item))));
        }

        /// <summary>
        /// Gets available versions on server, using the <code>/versions/</code> API call.
        /// </summary>
        /// <returns>A list of versions available for download.</returns>
        /// <remarks>The sequence is unsorted.</remarks>
        private Version[] GetAvailableVersions(string channel, string product, Version currentVersion) {
            var uri = BuildUri(channel, product, currentVersion);

            using (WebResponse response = CreateSearchRequest(uri).GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            using (JsonTextReader jsonReader = new JsonTextReader(reader)) {
                JToken root = JToken.ReadFrom(jsonReader);
                // The body must be a JSON object whose versions_list holds objects with a version
                // string such as "2.4.1"; a malformed string makes the Version constructor throw.
                return root["versions_list"]
                    .Select(info => new Version((string)info["version"]))
                    .ToArray();
            }
        }

        private static bool SameVersion(Version a, Version b) {
            return (a.Major == b.Major && a.Minor == b.Minor
                && Math.Max(a.Build, 0) == Math.Max(b.Build, 0)
                && Math.Max(a.Revision, 0) == Math.Max(b.Revision, 0));
        }

        /// <summary>
        /// Return true if the given version is still in the channel's list of versions, otherwise false.
        /// Throws on network error.
        /// </summary>
        public bool StillPublished(string channel, string product, Version currentVersion, Version version) {
            try {
                // A 404 on the version list counts as not published and the response is disposed;
                // other errors propagate.
                return GetAvailableVersions(channel, product, currentVersion).Any(available => SameVersion(available, version));
            } catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound) {
                httpResponse.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Return true if the given full version is still visible, otherwise false.
        /// Hidden releases are not available for autoupdate. Throws on network error.
        /// </summary>
        public bool StillHeld(string channel, string product, Version currentVersion, Version version) {
            var request = (HttpWebRequest)WebRequest.Create(BuildUri(channel, product, currentVersion, version.ToString()));
            request.Accept = "application/json";
            request.AllowAutoRedirect = true;
            // StillHeld uses its own fixed 15-second limits rather than _timeout.
            request.Timeout = 15 * 1000;  // in ms
            request.ReadWriteTimeout = 15 * 1000;

            try {
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                using (JsonTextReader jsonReader = new JsonTextReader(reader)) {
                    var content = JToken.ReadFrom(jsonReader) as JObject;
                    if(content == null) {
                        throw new InvalidDataException($"The answer from {request.RequestUri} is not a JSON object.");
                    }
                    // A missing or non-boolean hidden value counts as hidden, so only an explicit
                    // false yields true: {"hidden": false} gives true, {} gives false.
                    var hiddenData = (content["hidden"] as JValue)?.Value;
                    bool hidden = hiddenData is bool ? (bool)hiddenData : true;
                    return !hidden;
                }
            } catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound) {
                httpResponse.Dispose();
                return false;
            } catch (WebException ex) {
                // Other web errors release the response before rethrowing.
                ex.Response?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sends a GET request for release versioning.
        /// </summary>
        /// <returns>Return JSON object containing version information on latest build.</returns>
        public ApiLatestVersion GetRecommendedUpdate(string channel, string product, Version currentVersion,
                                                     Version maxVersion) {
            try {
                // With current 2.3, max 2.5 and listed versions 2.2, 2.4 and 2.6, 2.4 is chosen;
                // if only 2.6 were listed, nothing fits, so 2.5 itself is requested and
                // FoundOutsideList is set. Without maxVersion no list is fetched and latest is
                // requested.
                Version highestVersion = maxVersion == null ? null :
                    GetAvailableVersions(channel, product, currentVersion).Where(v => v >= currentVersion && v <= maxVersion).Max();
                bool selectedOutsideList = maxVersion != null && highestVersion == null;
                string selectedVersion = maxVersion == null ? "latest" : (highestVersion ?? maxVersion)?.ToString();

                if (string.IsNullOrWhiteSpace(selectedVersion)) {
                    Log.Debug("No updates available for recommended version.");
                    return null;
                }

                using (WebResponse response = CreateSearchRequest(BuildUri(channel, product, currentVersion, selectedVersion)).GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                using (JsonTextReader jsonReader = new JsonTextReader(reader)) {
                    ApiLatestVersion deserializeUpdate = new JsonSerializer().Deserialize<ApiLatestVersion>(jsonReader);
                    // The build is kept only if it has a download path and is strictly newer, so
                    // 2.3.0 against current 2.3.0 returns null.
                    if (string.IsNullOrWhiteSpace(deserializeUpdate.Path) || deserializeUpdate.Version <= currentVersion) {
                        Log.Debug($"No updates available ({deserializeUpdate.Version} <= {currentVersion}).");
                        return null;
                    }

                    Log.Debug($"New recommended version: {deserializeUpdate.Version}");
                    deserializeUpdate.FoundOutsideList = selectedOutsideList;
                    return deserializeUpdate;
                }
            } catch (WebException ex) when (ex.Response is HttpWebResponse httpResponse) {
                try {
                    // Response details are added to Data so they travel with the exception; only
                    // WebExceptions carrying an HTTP response reach this block.
                    ex.Data.Add("Origin", "AutoUpdate");
                    ex.Data.Add("Url", httpResponse.ResponseUri.AbsoluteUri);
                    ex.Data.Add("Status",
                                $"{httpResponse.StatusCode} [({(int)httpResponse.StatusCode}) {httpResponse.StatusDescription}]");
                    ex.Data.Add("Content-Type", httpResponse.ContentType);
                    string[] server = httpResponse.Headers.GetValues("Server");
                    if (server != null && server.Length > 0) {
                        ex.Data.Add("Server", string.Join(", ", server));
                    }

                    switch (httpResponse.StatusCode) {
                        case HttpStatusCode.NotFound:
                            // Do not report.
                            Log.Debug("Product or tag is not available.");
                            return null;

                        // Callers see a NotImplementedException whose inner exception is the
                        // original WebException.
                        case HttpStatusCode.NotImplemented:
                            // Custom (nonstandard) status code returned by the API, but we still rethrow it as a proper .NET exception.
                            throw new NotImplementedException(httpResponse.StatusDescription, ex);

                        default:
                            // Rethrow exception.
                            throw;
                    }
                } finally {
                    // The response is disposed on every branch, including the rethrows.
                    httpResponse?.Dispose();
                }
            }
        }
    }
}
