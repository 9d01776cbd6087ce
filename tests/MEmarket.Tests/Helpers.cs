using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MEmarket;
using WindowsPhone;
using Xunit;

// The tests share the device and App's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MEmarket.Tests
{
    /// <summary>A catalogue served on 127.0.0.1: path to content; every request is kept.</summary>
    public sealed class Catalogue : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        /// <summary>While set, requests for catalogues (.json) wait until it is released.</summary>
        public ManualResetEventSlim Hold;

        public Catalogue()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(context.Request.Url.PathAndQuery);
            if (path.EndsWith(".json")) Hold?.Wait(TimeSpan.FromSeconds(20));
            string body;
            lock (Files) Files.TryGetValue(path, out body);
            context.Response.StatusCode = body == null ? 404 : 200;
            var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public string Add(string path, string body)
        {
            lock (Files) Files[path] = body;
            return Url + path.TrimStart('/');
        }

        /// <summary>Serves a repository's properties.json and returns its URL.</summary>
        public string Repo(string path, params object[] apps)
            => Add(path, JsonSerializer.Serialize(new { last_updated = "2026-12-01", creator = "tests", repo_name = "Repo " + path, apps }));

        public int Count(string path)
        {
            lock (Requests) return Requests.Count(r => r.StartsWith(path));
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>The phone with its data folder; its LocalSettings point at the given repositories.</summary>
    public sealed class Phone : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));

        public Phone(bool showAllOs, params string[] repositories)
        {
            Directory.CreateDirectory(Folder);
            var list = JsonSerializer.Serialize(repositories.Select(url => new { Name = (string)null, Url = url }));
            File.WriteAllText(Path.Combine(Folder, "LocalSettings.json"), JsonSerializer.Serialize(new { Repositories = list, ShowAllOs = showAllOs }));
        }

        public Phone(params string[] repositories) : this(false, repositories) { }

        public string Start()
        {
            Device.Launch(Folder, p => new App());
            return Device.Screen();
        }

        public void Dispose()
        {
            Device.Close();
            Directory.Delete(Folder, true);
        }

        /// <summary>The lines of a screen after a line (a section's header) up to another, or to the end.</summary>
        public static List<string> Section(string screen, string from, string to = null)
        {
            var lines = screen.Split('\n').ToList();
            int start = lines.IndexOf(from) + 1, end = lines.IndexOf(to, start);
            return lines.GetRange(start, (end < 0 ? lines.Count : end) - start);
        }

        /// <summary>The names of the listed apps in a section: each item's first line that is no icon.</summary>
        public static List<string> Names(string screen, string from, string to = null)
        {
            var names = new List<string>();
            foreach (var line in Section(screen, from, to))
            {
                if (line.StartsWith("• ")) names.Add(null);
                if (names.Count > 0 && names[^1] == null && !line.Substring(2).StartsWith("(image)")) names[^1] = line.Substring(2);
            }
            return names;
        }
    }

    public static class Apps
    {
        /// <summary>An app in the catalogue's JSON, in the single-version form.</summary>
        public static Dictionary<string, object> App(string id, string title, string version = "1.0", string os = "WP8.1", string category = "tools", string author = "Author")
            => new Dictionary<string, object>
            {
                ["id"] = id, ["title"] = title, ["author"] = author, ["description"] = title + " description", ["size"] = "1 MB",
                ["category"] = category, ["os"] = os, ["version"] = version
            };

        public static Dictionary<string, object> With(this Dictionary<string, object> app, string key, object value)
        {
            app[key] = value;
            return app;
        }
    }
}
