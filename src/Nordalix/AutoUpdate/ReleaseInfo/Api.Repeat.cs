/*
 * Queries a release server's builds API for the newest update a client may install.
 * GetRecommendedUpdate either asks for the latest build or first lists the available versions and
 * picks the highest one within the allowed range. It then fetches that build's details and returns
 * them only when they carry a download path and a version above the current one. Both requests get
 * their URL from BuildUri, which adds the channel tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Nordalix.AutoUpdate.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nordalix.AutoUpdate.ReleaseInfo
{
	/// <summary>
	/// Filled from a build's JSON: version maps directly, while Path is read on each access from
	/// the _links entry kept in AdditionalData, so that entry must be present.
	/// </summary>
	public class ApiLatestVersion
	{
		/// Download Path (Url)
		public string Path => AdditionalData["_links"].SelectToken("file.href").Value<string>();

		/// Version
		[JsonProperty("version")]
		public Version Version { get; set; }

		[JsonExtensionData]
		public IDictionary<string, JToken> AdditionalData { get; set; }
	}

	public class Api
	{
		#region Field Declarations

		private readonly Uri _baseUrl;
		private static readonly ILogger Log = LoggerFactory.Instance.GetLogger(typeof(Api).FullName);

		#endregion

		#region Constructors

		public Api(string apiUrl)
		{
			_baseUrl = new Uri(apiUrl);
		}

		#endregion

		#region Methods

		/// <summary>
		/// For channel stable, product My App and current version 2.3.1 the path becomes
		/// api/v1/builds/My+App/versions/?currentVersion=2.3.1&amp;tag=stable&amp;tag=stable-2&amp;tag=stable-2-3;
		/// a non-empty version adds a segment such as versions/2.4.0/. Resolving against _baseUrl
		/// drops its last path segment unless it ends with a slash.
		/// </summary>
		private Uri BuildUri(string channel, string product, Version currentVersion, string version = "")
		{
			var filter = new[] {
				channel,
				$"{channel}-{currentVersion.Major}",
				$"{channel}-{currentVersion.Major}-{currentVersion.Minor}"
			};

			version = (version ?? "").Trim();
			if (version != "")
				version += "/";

			return new Uri(_baseUrl, $"api/v1/builds/{HttpUtility.UrlEncode(product)}/versions/{version}?currentVersion={HttpUtility.UrlEncode(currentVersion.ToString())}" + string.Join("", filter.Select(item => $"&tag={HttpUtility.UrlEncode(item)}")));
		}

		private Version[] GetAvailableVersions(string channel, string product, Version currentVersion)
		{
			var request = (HttpWebRequest)WebRequest.Create(BuildUri(channel, product, currentVersion));
			request.Accept = "application/json";
			request.AllowAutoRedirect = true;

			using (var response = request.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				using (var reader = new StreamReader(stream, Encoding.UTF8))
				using (var jsonStream = new JsonTextReader(reader))
				{
					var json = JToken.ReadFrom(jsonStream);
					return json["versions_list"].Select(info => new Version((string)info["version"])).ToArray();
				}
			}
		}

		public ApiLatestVersion GetRecommendedUpdate(string channel, string product, Version currentVersion, Version maxVersion)
		{
			try
			{
				// With current 2.3, max 2.5 and listed versions 2.2, 2.4 and 2.6, only 2.4 is in
				// range, so 2.4 is requested; with only 2.6 listed the range is empty and 2.5
				// itself is requested.
				string version = (maxVersion == null) ? "latest" : GetAvailableVersions(channel, product, currentVersion).Where(v => (v >= currentVersion) && (v <= maxVersion)).Max()?.ToString() ?? maxVersion.ToString();

				if (string.IsNullOrWhiteSpace(version))
				{
					Log.Debug("No updates available for recommended version.");
					return null;
				}

				var request = (HttpWebRequest)WebRequest.Create(BuildUri(channel, product, currentVersion, version));
				request.Accept = "application/json";
				request.AllowAutoRedirect = true;

				using (var response = request.GetResponse())
				using (var stream = response.GetResponseStream())
				using (var reader = new StreamReader(stream, Encoding.UTF8))
				using (var jsonStream = new JsonTextReader(reader))
				{
					var serializer = new JsonSerializer();
					var update = serializer.Deserialize<ApiLatestVersion>(jsonStream);
					if (string.IsNullOrWhiteSpace(update.Path) || (update.Version <= currentVersion))
					{
						Log.Debug($"No updates available ({update.Version} <= {currentVersion}).");
						return null;
					}

					Log.Debug($"New recommended version: {update.Version}");
					return update;
				}
			}
			catch (WebException ex) when (ex.Response is HttpWebResponse webResponse)
			{
				try
				{
					// Response details are added to Data so they travel with the exception;
					// failures without an HTTP response skip this block and propagate unchanged.
					ex.Data.Add("Origin", "AutoUpdate");
					ex.Data.Add("Url", webResponse.ResponseUri.AbsoluteUri);
					ex.Data.Add("Status", $"{webResponse.StatusCode} [({(int)webResponse.StatusCode}) {webResponse.StatusDescription}]");
					ex.Data.Add("Content-Type", webResponse.ContentType);
					var server = webResponse.Headers.GetValues("Server");
					if (server?.Length > 0)
						ex.Data.Add("Server", string.Join(", ", server));

					switch (webResponse.StatusCode)
					{
						case HttpStatusCode.NotFound: // Product or tag not available (404)
							Log.Debug("Product or tag is not available.");
							return null;

						case HttpStatusCode.NotImplemented: // Update server not configured (501)
							throw new NotImplementedException(webResponse.StatusDescription, ex);

						default:
							throw;
					}
				}
				finally
				{
					webResponse?.Dispose();
				}
			}
		}

		#endregion
	}
}
