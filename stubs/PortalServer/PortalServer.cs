// Small working replacement of the video portal's server, which can't be had here: it answers the
// API calls that src/ makes (shared/JOBS.md lists them) and the link page where the account owner
// types the code that the headset shows. It listens on 127.0.0.1 on the port of the setting --port;
// its state lives in memory and starts from data/catalogue.json, with blank placeholder photos and
// videos beside it. There is no billing here: a priced video can't be added.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

public class PortalServer
{
    public static void Main(string[] args)
    {
        string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = Start(Arg("--data") ?? Path.Combine(AppContext.BaseDirectory, "data"), int.Parse(Arg("--port") ?? "5080"));
        Console.WriteLine("Portal replacement listening on " + Address(app));
        app.WaitForShutdown();
    }

    /// <summary>Starts the replacement on the port (0 takes a free one) and returns it running.</summary>
    public static WebApplication Start(string dataDir, int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        new Portal(dataDir).Map(app);
        app.Start();
        return app;
    }

    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
}

class Portal
{
    readonly string dataDir;
    readonly JsonObject account;
    readonly JsonArray videos, collections;
    readonly Dictionary<string, string> library = new();
    readonly Dictionary<string, string> codes = new();
    readonly Dictionary<string, string> linkedKeys = new();
    readonly HashSet<string> keys = new();

    public Portal(string dataDir)
    {
        this.dataDir = dataDir;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "catalogue.json")));
        account = data["account"].AsObject();
        videos = data["videos"].AsArray();
        collections = data["collections"].AsArray();
        foreach (var entry in account["library"].AsObject()) library[entry.Key] = (string)entry.Value;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/auth_devices/store", (HttpRequest r) => Locked(() =>
        {
            codes[r.Form["code"]] = r.Form["serial_number"];
            return Json(new JsonArray());
        }));
        // Stands for the portal's page where the account owner types the code that the headset shows.
        app.MapGet("/link", (string code) => Locked(() =>
        {
            if (!codes.ContainsKey(code)) return Results.NotFound("No headset shows the code " + code + ".\n");
            linkedKeys.TryAdd(code, Guid.NewGuid().ToString("N"));
            return Results.Text("Code " + code + " is linked to the account.\n");
        }));
        app.MapPost("/api/auth_devices/get_api_key", (HttpRequest r) => Locked(() =>
        {
            string code = r.Form["code"];
            if (!linkedKeys.TryGetValue(code, out var key) || codes[code] != r.Form["serial_number"]) return Json(new JsonArray());
            keys.Add(key);
            return Json(new JsonArray(new JsonObject { ["api_key"] = key }));
        }));
        app.MapPost("/api/auth_devices/check_api_key", (HttpRequest r) => Locked(() =>
            keys.Contains(r.Form["api_key"]) ? Json(new JsonArray()) : Results.StatusCode(401)));
        app.MapPost("/api/device_remove", (HttpRequest r) => Locked(() =>
            keys.Remove(r.Form["token"]) ? Json(new JsonArray()) : Results.StatusCode(401)));

        app.MapGet("/api/get_collections", (string token) => Authorized(token, () => Json(new JsonArray(collections.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = (int)c["id"], ["title"] = (string)c["title"], ["created_at"] = (string)c["created_at"],
            ["updated_at"] = (string)c["updated_at"], ["video_count"] = c["videos"].AsArray().Count, ["user_count"] = (int)c["user_count"],
        }).ToArray()))));
        app.MapGet("/api/get_collection_videos", (string token, int collection_id, string sort) => Authorized(token, () =>
        {
            var ids = collections.FirstOrDefault(c => (int)c["id"] == collection_id)?["videos"].AsArray().Select(i => (int)i).ToList() ?? new();
            return List(videos.Where(v => ids.Contains((int)v["id"])), sort);
        }));
        app.MapGet("/api/video_list", (string token, int type, string sort) => Authorized(token, () =>
            List(videos.Where(v => type == 0 || (type == 3 ? library.ContainsKey(Id(v)) : (int)v["type"] == type)), sort)));
        app.MapGet("/api/get_video", (string token, string id) => Authorized(token, () =>
        {
            var video = Find(id);
            return video == null ? Results.NotFound() : Json(new JsonArray(WithAccount(video)));
        }));
        app.MapGet("/api/change_video_status", (string token, string type, string id) => Authorized(token, () =>
        {
            Console.WriteLine($"change_video_status: video {id}, type {type}");
            return Json(new JsonArray());
        }));
        app.MapPost("/api/track_video_view", (HttpRequest r) => Authorized(r.Form["token"], () =>
        {
            Console.WriteLine("track_video_view: video " + r.Form["video_id"]);
            return Json(new JsonArray());
        }));
        app.MapPost("/api/add_and_play/{id}", (string id, HttpRequest r) => Authorized(r.Form["token"], () =>
        {
            var video = Find(id);
            if (video == null) return Results.NotFound();
            if ((string)video["price"] is not ("" or "0")) return Results.StatusCode(402);
            library.TryAdd(id, "1");
            return Json(new JsonArray());
        }));
        app.MapPost("/api/remove_video_from_library", (HttpRequest r) => Authorized(r.Form["token"], () =>
            library.Remove(r.Form["video_id"]) ? Json(new JsonArray()) : Results.NotFound()));

        app.MapGet("/api/get_video_url", async (HttpContext context, string token, string video, bool? hq) =>
        {
            var file = Locked(() => keys.Contains(token) ? (library.ContainsKey(video) ? VideoFile(video, hq) : "") : null);
            if (file == null || file == "") { context.Response.StatusCode = file == null ? 401 : 403; return; }
            if (!File.Exists(file)) { context.Response.StatusCode = 404; return; }
            await SendAtNetworkPace(context, file);
        });
        app.MapGet("/api/get_video_size", (string video, bool? hq) =>
        {
            var file = Locked(() => VideoFile(video, hq));
            return file != null && File.Exists(file) ? Results.Text(new FileInfo(file).Length.ToString()) : Results.NotFound();
        });
        app.MapGet("/photos/{name}", (string name) =>
        {
            var file = Path.Combine(dataDir, "photos", Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file, "image/png") : Results.NotFound();
        });
    }

    T Locked<T>(Func<T> work) { lock (this) return work(); }

    IResult Authorized(string token, Func<IResult> work) => Locked(() => keys.Contains(token) ? work() : Results.StatusCode(401));

    static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    static string Id(JsonNode video) => ((int)video["id"]).ToString();

    JsonNode Find(string id) => videos.FirstOrDefault(v => Id(v) == id);

    string VideoFile(string id, bool? hq)
    {
        string name = (string)Find(id)?[hq == true ? "video_hq" : "video"];
        return string.IsNullOrEmpty(name) ? null : Path.Combine(dataDir, "videos", Path.GetFileName(name));
    }

    /// <summary>The video with this account's purchase status, user type and unlock.</summary>
    JsonNode WithAccount(JsonNode video)
    {
        var v = video.DeepClone();
        v["purchase_status"] = library.TryGetValue(Id(video), out var status) ? status : "0";
        v["user_type"] = (int)account["user_type"];
        v["is_unlocked"] = account["unlocked"].AsArray().Any(i => (int)i == (int)video["id"]) ? 1 : 0;
        return v;
    }

    /// <summary>Sorts by the names of ActionController.videoSort: DATE, NAME or PRICE, each reversed by _DESC.</summary>
    IResult List(IEnumerable<JsonNode> list, string sort)
    {
        sort ??= "DATE";
        bool desc = sort.EndsWith("_DESC");
        Func<JsonNode, object> key = sort.Replace("_DESC", "") switch
        {
            "NAME" => v => (string)v["title"],
            "PRICE" => v => decimal.TryParse((string)v["price"], System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m,
            _ => v => (string)v["created_at"],
        };
        var sorted = desc ? list.OrderByDescending(key) : list.OrderBy(key);
        return Json(new JsonArray(sorted.Select(v => v.DeepClone()).ToArray()));
    }

    /// <summary>Sends the file in twenty parts a tenth of a second apart, at a network's pace, so that a
    /// download's progress can be seen and cancelled.</summary>
    static async Task SendAtNetworkPace(HttpContext context, string file)
    {
        var bytes = await File.ReadAllBytesAsync(file);
        context.Response.ContentType = "video/mp4";
        context.Response.ContentLength = bytes.Length;
        int part = Math.Max(1, bytes.Length / 20);
        for (int at = 0; at < bytes.Length; at += part)
        {
            await context.Response.Body.WriteAsync(bytes.AsMemory(at, Math.Min(part, bytes.Length - at)), context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
            await Task.Delay(100, context.RequestAborted);
        }
    }
}
