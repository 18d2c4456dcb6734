/*
 * Stand-in for the replay site, the public site whose shared replays SiteBrowser lists and
 * downloads: an HTTP server on 127.0.0.1 at a port given at its start, answering from a folder
 * that holds catalogue.json and the replay files, read again at every request.
 *   GET /api/replays?per=N&page=P[&q=text]  one page of the catalogue, newest played first, of the
 *       entries whose map, title or a player name holds q (case ignored), with the total matched:
 *       {"replays": [entry + download], "total": T, "page": P, "per": N}
 *   GET /files/NAME  the bytes of a file the catalogue names, at the download link it answers.
 * catalogue.json: {"replays": [{id, map, version, title, balance, duration, winner_team, played,
 *   spectator, players: [{name, faction, team}], file (in the folder) or download (a link kept as
 *   given)}]}
 * As a program: Stubs.Site FOLDER PORT, until it is stopped; tests call ReplaySite.Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace StandIn;

public sealed class ReplaySite : IDisposable
{
    readonly HttpListener listener = new();
    readonly string folder;
    /// <summary>The site's address, http://127.0.0.1:PORT; download links start with it.</summary>
    public readonly string Base;

    ReplaySite(string folder, int port)
    {
        this.folder = Path.GetFullPath(folder);
        Base = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>Serves the folder on the port until disposed.</summary>
    public static ReplaySite Start(string folder, int port) => new(folder, port);

    public void Dispose() => listener.Close();

    static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Stubs.Site FOLDER PORT"); Environment.Exit(2); }
        using var site = Start(args[0], int.Parse(args[1]));
        Console.WriteLine($"replay site {site.Base} serving {site.folder}; Ctrl+C stops it");
        Thread.Sleep(Timeout.Infinite);
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            try { Answer(c.Request, c.Response); }
            catch (Exception e) { c.Response.StatusCode = 500; Console.Error.WriteLine("[Site] " + e.Message); }
            finally { Console.WriteLine($"[Site] {c.Request.HttpMethod} {c.Request.Url.PathAndQuery} {c.Response.StatusCode}"); c.Response.Close(); }
        }
    }

    void Answer(HttpListenerRequest q, HttpListenerResponse r)
    {
        var all = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "catalogue.json")))["replays"].AsArray().Select(e => e.AsObject());
        string path = q.Url.AbsolutePath;
        if (path == "/api/replays")
        {
            string text = q.QueryString["q"] ?? "";
            int per = Math.Max(1, Num(q.QueryString["per"], 12)), page = Math.Max(1, Num(q.QueryString["page"], 1));
            bool Has(JsonNode v) => ((string)v ?? "").Contains(text, StringComparison.OrdinalIgnoreCase);
            var hits = all.Where(e => Has(e["map"]) || Has(e["title"]) || (e["players"]?.AsArray().Any(p => Has(p["name"])) ?? false))
                .OrderByDescending(e => (double?)e["played"] ?? 0).ToList();
            var list = new JsonArray();
            foreach (var e in hits.Skip((page - 1) * per).Take(per))
            {
                var o = JsonNode.Parse(e.ToJsonString()).AsObject();
                string file = (string)o["file"];
                if (o.Remove("file")) o["download"] ??= Base + "/files/" + Uri.EscapeDataString(file);
                list.Add(o);
            }
            Send(r, "application/json", Encoding.UTF8.GetBytes(new JsonObject { ["replays"] = list, ["total"] = hits.Count, ["page"] = page, ["per"] = per }.ToJsonString()));
        }
        else if (path.StartsWith("/files/") && all.Any(e => (string)e["file"] == Uri.UnescapeDataString(path[7..])))
            Send(r, "application/octet-stream", File.ReadAllBytes(Path.Combine(folder, Uri.UnescapeDataString(path[7..]))));
        else r.StatusCode = 404;
    }

    static int Num(string s, int or) => int.TryParse(s, out int n) ? n : or;

    static void Send(HttpListenerResponse r, string type, byte[] body)
    {
        r.ContentType = type;
        r.ContentLength64 = body.Length;
        r.OutputStream.Write(body);
    }
}
