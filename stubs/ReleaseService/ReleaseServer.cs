// Stand-in for the release service that the add-in asks for builds (api/v1/builds/...), for a
// machine without it. It serves the releases listed in releases.json in its folder, read anew
// on every request, and their setup files from the same folder:
//   [ { "product": "limecrm-desktop", "version": "2.3.1", "tags": [ "stable" ], "hidden": false, "file": "setup.exe" } ]
// A hidden release is neither listed nor latest, but is still answered by its version.
// Without releases.json the service is not configured and answers 501.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ReleaseService
{
    public sealed class ReleaseServer : IDisposable
    {
        private const string ApiPrefix = "/api/v1/builds/";
        private const string FilesPrefix = "/files/";

        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private volatile bool _stopped;

        public ReleaseServer(string folder, int port)
        {
            _folder = Path.GetFullPath(folder);
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "Release service" };
            _thread.Start();
        }

        public string Url { get; }

        public void Dispose()
        {
            _stopped = true;
            _listener.Close();
        }

        private void Serve()
        {
            while (!_stopped)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    continue;
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                Console.WriteLine($"[release service] {context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
                if (path.StartsWith(FilesPrefix, StringComparison.Ordinal))
                {
                    var file = Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(FilesPrefix.Length))));
                    if (!File.Exists(file))
                    {
                        Status(response, 404, "No such file");
                        return;
                    }

                    var bytes = File.ReadAllBytes(file);
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                    return;
                }

                // {product}/versions/[{version}/]
                var parts = path.StartsWith(ApiPrefix, StringComparison.Ordinal)
                    ? path.Substring(ApiPrefix.Length).Trim('/').Split('/')
                    : new string[0];
                if (parts.Length < 2 || parts.Length > 3 || parts[1] != "versions")
                {
                    Status(response, 404, "Not found");
                    return;
                }

                var releasesFile = Path.Combine(_folder, "releases.json");
                if (!File.Exists(releasesFile))
                {
                    Status(response, 501, "Update server not configured");
                    return;
                }

                var product = Uri.UnescapeDataString(parts[0]);
                var tags = context.Request.QueryString.GetValues("tag") ?? new string[0];
                var releases = JArray.Parse(File.ReadAllText(releasesFile)).OfType<JObject>()
                    .Where(release => (string)release["product"] == product)
                    .ToList();
                var listed = releases
                    .Where(release => !((bool?)release["hidden"] ?? false))
                    .Where(release => (release["tags"] ?? new JArray()).Any(tag => tags.Contains((string)tag)))
                    .OrderByDescending(release => new Version((string)release["version"]))
                    .ToList();

                if (parts.Length == 2)
                {
                    if (releases.Count == 0)
                    {
                        Status(response, 404, "Unknown product");
                        return;
                    }

                    Json(response, new JObject { ["versions_list"] = new JArray(listed.Select(Describe)) });
                    return;
                }

                var release = parts[2] == "latest"
                    ? listed.FirstOrDefault()
                    : releases.FirstOrDefault(r => Version.TryParse(parts[2], out var asked) && new Version((string)r["version"]) == asked);
                if (release == null)
                {
                    Status(response, 404, "Unknown version");
                    return;
                }

                Json(response, Describe(release));
            }
            catch (Exception e)
            {
                Console.WriteLine($"[release service] failed: {e.Message}");
                try
                {
                    Status(response, 500, "Internal error");
                }
                catch (Exception)
                {
                    // the client is gone
                }
            }
        }

        private static JObject Describe(JObject release)
        {
            return new JObject
            {
                ["version"] = release["version"],
                ["hidden"] = (bool?)release["hidden"] ?? false,
                ["tags"] = release["tags"] ?? new JArray(),
                ["_links"] = new JObject
                {
                    ["file"] = new JObject { ["href"] = FilesPrefix + Uri.EscapeDataString((string)release["file"]) }
                }
            };
        }

        private static void Json(HttpListenerResponse response, JToken content)
        {
            var bytes = Encoding.UTF8.GetBytes(content.ToString(Formatting.None));
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void Status(HttpListenerResponse response, int code, string description)
        {
            response.StatusCode = code;
            response.StatusDescription = description;
            response.Close();
        }
    }
}
