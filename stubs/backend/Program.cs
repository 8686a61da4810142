// A plain stand-in of the appliance (the backend the extension talks to), for running the extension here.
// The appliance's agent is an LLM service and its sign-in a sign-in service that no package provides, so both are a
// plain deterministic stand-in: every answer is computed from what the client sent; nothing is canned beyond wording.
//
// Start:  dotnet run --project stubs/backend -- --urls http://127.0.0.1:7000   (ready when GET /health answers 200)
// Env:    STANDIN_TOKEN_TTL_S  lifetime of the session tokens it issues, in seconds (default 8 h).
// Users:  alice/alice (user), admin/admin (admin), bob/bob (second factor: code 123456), carol/carol (must enrol a
//         second factor first); one directory {id:"corp", name:"Corp directory"}.
// Governance: GET /api/governance/my-features has endpoint_control true for admin and false for every other user,
//         so a test sees it on by signing in as admin and off as alice.
// Test-only: GET /_standin/log lists the diagnostics, endpoint reports and USB events received.
// Commands (first line of the person's text, after the blocks the client puts in front of it):
//   plain text          2 think steps, an answer computed from the text, images, documents, earlier turns
//   read P | ls P | write P :: TEXT | run CMD   one signed client tool round, the answer computed from its result
//   approve WHAT        a pending approval with two actions      ask Q | A | B   a pending question (400 if unfit)
//   slow N              N steps a second apart, follow-ups delivered at step boundaries
//   park                parked for model_unavailable, resumable  fail   an error frame
//   doc NAME :: TEXT    an artifact link                         down S  503 on /agent/* and /health for S seconds
// Modifiers anywhere on that line: !cut=K (loop stream dropped after K frames, the run goes on), !busy=S (each
// continuation held S seconds: model_wait says waiting, attach carries token events), !tamper (first call's
// signature broken).
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Standin;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var box = new Box(long.TryParse(Environment.GetEnvironmentVariable("STANDIN_TOKEN_TTL_S"), out var ttl) && ttl > 0 ? ttl : 8 * 3600);

// While "down", every new /agent/* and /health request is refused as a restarting appliance would; open streams stay.
app.Use(async (ctx, next) =>
{
    var p = ctx.Request.Path.Value ?? "";
    if ((p.StartsWith("/agent/") || p == "/health") && DateTime.UtcNow < box.DownUntil)
    {
        ctx.Response.StatusCode = 503;
        ctx.Response.Headers.RetryAfter = "2";
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync("{\"detail\":\"the appliance is restarting\"}");
        return;
    }
    await next();
});

// ---- identity ----
app.MapPost("/api/auth/login", async (HttpRequest req) =>
{
    var b = await Helpers.Body(req);
    string user = Helpers.Str(b["username"]), pw = Helpers.Str(b["password"]), dom = Helpers.Str(b["domain"]);
    if (!string.IsNullOrEmpty(dom) && dom != "corp") return Helpers.Detail(401, "Unknown directory: " + dom);
    if (user == null || !Box.Users.TryGetValue(user, out var u) || u.Pw != pw) return Helpers.Detail(401, "Wrong user name or password.");
    if (u.Mfa != null)
    {
        var mt = "mfa-" + Helpers.Hex(RandomNumberGenerator.GetBytes(12));
        box.Mfa[mt] = user;
        bool enrol = u.Mfa == "enrol";
        return Helpers.Json(new JsonObject
        {
            ["mfa_required"] = true, ["mfa_token"] = mt, ["enrol"] = enrol, ["username"] = user, ["role"] = u.Role,
            ["detail"] = enrol ? "Set up a second factor before signing in here." : "Enter the code from your authenticator.",
        });
    }
    return Helpers.Json(new JsonObject { ["access_token"] = box.Issue(user, u.Role), ["role"] = u.Role });
});

app.MapPost("/api/auth/mfa/verify", async (HttpRequest req) =>
{
    var b = await Helpers.Body(req);
    var mt = Helpers.Str(b["mfa_token"]) ?? "";
    if (!box.Mfa.TryGetValue(mt, out var user)) return Helpers.Detail(401, "This sign-in step has expired; sign in again.");
    var u = Box.Users[user];
    if (u.Mfa != "123456") return Helpers.Detail(403, "No second factor is set up for " + user + " yet.");
    // The code is checked against the fixed value in the user table, so it never changes, while an
    // authenticator code changes over time.
    if ((Helpers.Str(b["code"]) ?? "").Trim() != u.Mfa) return Helpers.Detail(401, "That code is not right.");
    box.Mfa.TryRemove(mt, out _);
    return Helpers.Json(new JsonObject { ["access_token"] = box.Issue(user, u.Role), ["role"] = u.Role });
});

app.MapPost("/api/auth/refresh", async (HttpContext ctx) =>
{
    var b = await Helpers.Body(ctx.Request);
    var old = Helpers.Str(b["token"]) ?? "";
    if (box.Auth(ctx) == null || !box.Tokens.TryGetValue(old, out var t) || t.Exp <= Helpers.Now() || !box.Refreshed.TryAdd(old, true))
        return Helpers.Detail(401, "This session cannot be renewed.");
    return Helpers.Json(new JsonObject { ["access_token"] = box.Issue(t.User, t.Role) });
});

app.MapGet("/api/auth/domains", () => Helpers.Json(new JsonObject
{
    ["domains"] = new JsonArray(new JsonObject { ["id"] = "corp", ["name"] = "Corp directory" }),
}));

app.MapGet("/health", () => Helpers.Json(new JsonObject { ["status"] = "ok", ["runs"] = box.Runs.Values.Count(r => !r.Done) }));

// ---- models ----
app.MapGet("/models", (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var models = new JsonArray();
    foreach (var m in Box.Models) models.Add(new JsonObject { ["name"] = m });
    return Helpers.Json(new JsonObject { ["models"] = models, ["active"] = box.Active.GetValueOrDefault(u, Box.Models[0]) });
});

app.MapPost("/models/active", async (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var name = Helpers.Str((await Helpers.Body(ctx.Request))["name"]);
    if (!Box.Models.Contains(name)) return Helpers.Detail(404, "No such model.");
    box.Active[u] = name;
    return Helpers.Json(new JsonObject { ["ok"] = true, ["active"] = name });
});

app.MapGet("/models/activity", (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var live = box.Runs.Values.Where(r => !r.Done).ToList();
    var models = new JsonArray();
    foreach (var m in Box.Models) models.Add(new JsonObject { ["name"] = m, ["busy"] = live.Count(r => r.Model == m) });
    return Helpers.Json(new JsonObject
    {
        ["processing"] = live.Count > 0, ["attributable"] = live.Count(r => r.User == u),
        ["others"] = live.Count(r => r.User != u), ["models"] = models,
    });
});

// ---- governance and diagnostics ----
app.MapGet("/api/governance/my-features", (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    return Helpers.Json(new JsonObject
    {
        ["server_transcript"] = 1, ["endpoint_control"] = Box.Users[u].Role == "admin", ["execution"] = true,
    });
});
app.MapPost("/api/governance/endpoint-report", (Func<HttpContext, Task<IResult>>)(ctx => box.Keep(ctx, "endpoint_reports", false)));
app.MapPost("/api/governance/usb-event", (Func<HttpContext, Task<IResult>>)(ctx => box.Keep(ctx, "usb_events", false)));
app.MapPost("/api/diagnostics/client", (Func<HttpContext, Task<IResult>>)(ctx => box.Keep(ctx, "diagnostics", true)));
app.MapGet("/_standin/log", () => { lock (box.Log) return Helpers.Json(box.Log.DeepClone()); });

// ---- box key ----
app.MapGet("/agent/box_pubkey", (HttpContext ctx) => box.Auth(ctx) == null ? Helpers.Detail(401, "Not signed in.")
    : Helpers.Json(new JsonObject { ["signing"] = true, ["key_id"] = box.KeyId, ["public_pem"] = box.Pem }));

// ---- audio, uploads, artifacts, conversations ----
app.MapPost("/v1/audio/transcriptions", async (HttpContext ctx) =>
{
    if (box.Auth(ctx) == null) return Helpers.Detail(401, "Not signed in.");
    if (!ctx.Request.HasFormContentType) return Helpers.Detail(400, "Send the audio as multipart/form-data.");
    var form = await ctx.Request.ReadFormAsync();
    var f = form.Files["file"];
    if (f == null || f.Length == 0) return Helpers.Detail(400, "No audio.");
    var bytes = await Helpers.Bytes(f);
    string lang = form["language"];
    // No speech is recognised. A RIFF/WAVE upload gives its length, sample rate and channel count,
    // and any other upload gives its content type and byte count. A transcription service would
    // return the spoken words instead.
    var text = Helpers.Wav(bytes) ?? "(" + (f.ContentType ?? "audio") + ": " + bytes.Length + " bytes)";
    if (!string.IsNullOrEmpty(lang)) text += " [" + lang + "]";
    return Helpers.Json(new JsonObject { ["text"] = text });
});

app.MapPost("/api/uploads", async (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    if (!ctx.Request.HasFormContentType) return Helpers.Detail(400, "Send the file as multipart/form-data.");
    var form = await ctx.Request.ReadFormAsync();
    var f = form.Files["file"];
    if (f == null) return Helpers.Detail(400, "No file.");
    string sid = form["conversation_id"];
    if (string.IsNullOrEmpty(sid)) sid = "up-" + box.Next();
    var name = Path.GetFileName(f.FileName ?? "file");
    var bytes = await Helpers.Bytes(f);
    box.Artifacts[sid + "/" + name] = (u, bytes);
    return Helpers.Json(new JsonObject
    {
        ["ok"] = true, ["sid"] = sid, ["name"] = name, ["size"] = bytes.Length, ["sha256"] = Helpers.Sha(bytes),
        ["href"] = Helpers.ArtifactHref(sid, name),
    });
});

app.MapGet("/api/artifacts/{sid}/{name}", (HttpContext ctx, string sid, string name) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    if (!box.Artifacts.TryGetValue(sid + "/" + name, out var a)) return Helpers.Detail(404, "not found");
    if (a.Owner != u) return Helpers.Detail(403, "not yours");
    return Results.Bytes(a.Data, "application/octet-stream", name);
});

app.MapDelete("/api/artifacts/{sid}/{name}", (HttpContext ctx, string sid, string name) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    if (!box.Artifacts.TryGetValue(sid + "/" + name, out var a)) return Helpers.Detail(404, "not found");
    if (a.Owner != u) return Helpers.Detail(403, "not yours");
    box.Artifacts.TryRemove(sid + "/" + name, out _);
    return Helpers.Json(new JsonObject { ["ok"] = true });
});

app.MapDelete("/api/conversations/{id}", (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    box.Turns.TryRemove(u + "\n" + id, out var turns);
    int runs = 0;
    foreach (var r in box.Runs.Values.Where(r => r.User == u && r.Conv == id).ToList())
    {
        r.Stop.Cancel();
        if (box.Runs.TryRemove(r.RunId, out _)) runs++;
    }
    return Helpers.Json(new JsonObject { ["ok"] = true, ["turns"] = turns?.Count ?? 0, ["runs"] = runs });
});

// ---- the agent loop ----
app.MapPost("/agent/loop/stream", async (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) { ctx.Response.StatusCode = 401; return; }
    var b = await Helpers.Body(ctx.Request);
    var run = new Run(box, u, b);
    var sub = new Sub(false);
    run.Subs.Add(sub);
    box.Runs[run.RunId] = run;
    _ = Task.Run(run.Go);
    await Helpers.StartSse(ctx);
    try { await Helpers.Pump(ctx, sub, run.Cut); }
    finally { lock (run) run.Subs.Remove(sub); }
});

app.MapGet("/agent/runs/{id}/attach", async (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) { ctx.Response.StatusCode = 401; return; }
    var run = box.Find(u, id);
    if (run == null) { ctx.Response.StatusCode = 404; await ctx.Response.WriteAsync("{\"detail\":\"run not found\"}"); return; }
    List<(string, string)> replay, end = null;
    var sub = new Sub(true);
    lock (run)
    {
        replay = new(run.Buffer);
        if (run.Point != null) end = run.Frames(true).ToList(); else run.Subs.Add(sub);
    }
    await Helpers.StartSse(ctx);
    try
    {
        await Helpers.Frame(ctx, "meta", new JsonObject
        {
            ["t"] = "meta", ["run_id"] = run.RunId, ["loop_run_id"] = run.LoopId, ["conversation_id"] = run.Conv, ["state"] = run.State,
        }.ToJsonString());
        foreach (var f in replay) await Helpers.Frame(ctx, f.Item1, f.Item2);
        if (end != null) foreach (var f in end) await Helpers.Frame(ctx, f.Item1, f.Item2);
        else await Helpers.Pump(ctx, sub, 0);
    }
    catch (Exception) when (ctx.RequestAborted.IsCancellationRequested) { }
    finally { lock (run) run.Subs.Remove(sub); }
});

app.MapPost("/agent/tool_result", (Func<HttpContext, Task<IResult>>)(ctx => Continue(ctx, "request_id", false)));
app.MapPost("/agent/approve", (Func<HttpContext, Task<IResult>>)(ctx => Continue(ctx, "approval_id", false)));
app.MapPost("/agent/answer", (Func<HttpContext, Task<IResult>>)(ctx => Continue(ctx, "request_id", true)));

app.MapPost("/agent/inject", async (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var b = await Helpers.Body(ctx.Request);
    var run = box.Find(u, Helpers.Str(b["run_id"]));
    var text = (Helpers.Str(b["message"]) ?? "").Trim();
    if (run == null) return Helpers.Detail(404, "run not found");
    if (text.Length == 0) return Helpers.Detail(400, "Empty follow-up.");
    lock (run)
    {
        if (run.Done) return Helpers.Json(new JsonObject { ["ok"] = false, ["detail"] = "The run has ended." }, 409);
        var id = "in-" + run.N + "." + (run.Queue.Count + run.Delivered.Count + run.Withdrawn + 1);
        run.Queue.Add((id, Helpers.Str(b["client_turn_id"]), text));
        return Helpers.Json(new JsonObject { ["ok"] = true, ["id"] = id });
    }
});

app.MapPost("/agent/inject/withdraw", async (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var b = await Helpers.Body(ctx.Request);
    var run = box.Find(u, Helpers.Str(b["run_id"]));
    var id = Helpers.Str(b["id"]);
    if (run == null) return Helpers.Detail(404, "run not found");
    lock (run)
    {
        int i = run.Queue.FindIndex(q => q.Id == id);
        if (i >= 0) { run.Queue.RemoveAt(i); run.Withdrawn++; return Helpers.Json(new JsonObject { ["ok"] = true, ["withdrawn"] = true }); }
        if (run.Delivered.Contains(id)) return Helpers.Json(new JsonObject { ["ok"] = true, ["withdrawn"] = false });
    }
    return Helpers.Detail(404, "No such follow-up.");
});

app.MapPost("/agent/turns/ack", async (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var b = await Helpers.Body(ctx.Request);
    var turns = box.Turns.GetValueOrDefault(u + "\n" + Helpers.Str(b["conversation_id"]));
    var aid = Helpers.Str(b["assistant_turn_id"]);
    if (turns == null) return Helpers.Detail(404, "No such conversation.");
    lock (turns) return Helpers.Json(new JsonObject { ["ok"] = true, ["acked"] = turns.Any(t => t.Id == aid) });
});

app.MapGet("/agent/runs", (HttpContext ctx) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var rows = new JsonArray();
    foreach (var r in box.Runs.Values.Where(r => r.User == u).OrderBy(r => r.N)) lock (r) rows.Add(r.Row());
    return Helpers.Json(new JsonObject { ["runs"] = rows });
});

app.MapPost("/agent/runs/{id}/resume", (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var r = box.Find(u, id);
    if (r == null) return Helpers.Detail(404, "run not found");
    lock (r)
    {
        if (r.State != "parked") return Helpers.Detail(409, "The run is " + r.State + ", not parked.");
        r.Unpark();
        return Helpers.Json(new JsonObject { ["run_id"] = r.RunId, ["loop_run_id"] = r.LoopId }, 202);
    }
});

app.MapGet("/agent/runs/{id}/steps", (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var r = box.Find(u, id);
    if (r == null) return Helpers.Detail(404, "run not found");
    lock (r) return Helpers.Json(new JsonObject { ["steps"] = r.Steps.DeepClone(), ["stop_reason"] = r.StopReason });
});

app.MapPost("/agent/runs/{id}/stop", (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var r = box.Find(u, id);
    if (r == null) return Helpers.Detail(404, "run not found");
    r.Stop.Cancel();
    return Helpers.Json(new JsonObject { ["ok"] = true, ["was"] = r.State });
});

app.MapGet("/agent/runs/{id}/model_wait", (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var r = box.Find(u, id);
    if (r == null) return Helpers.Detail(404, "run not found");
    var held = r.HeldSince;
    return Helpers.Json(new JsonObject
    {
        ["waiting"] = held != null, ["waited_s"] = held == null ? 0 : (int)(DateTime.UtcNow - held.Value).TotalSeconds,
    });
});

app.MapGet("/_api/loop/runs/{id}/messages", (HttpContext ctx, string id) =>
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var r = box.Find(u, id);
    if (r == null) return Helpers.Detail(404, "run not found");
    // The loop's context: the earlier runs of the same conversation, then this run.
    var messages = new JsonArray();
    foreach (var x in box.Runs.Values.Where(x => x.User == u && x.Conv == r.Conv && x.N <= r.N).OrderBy(x => x.N))
        lock (x) foreach (var m in x.Messages) messages.Add(m.DeepClone());
    return Helpers.Json(new JsonObject { ["run_id"] = r.RunId, ["messages"] = messages });
});

app.Run();

// approve / answer / tool_result: hand the body to the run that waits on this id, then answer with where the run
// stops next. A repeated id gets the reply it got the first time.
async Task<IResult> Continue(HttpContext ctx, string field, bool answer)
{
    var u = box.Auth(ctx);
    if (u == null) return Helpers.Detail(401, "Not signed in.");
    var b = await Helpers.Body(ctx.Request);
    var id = Helpers.Str(b[field]);
    var run = id == null ? null : box.Runs.Values.FirstOrDefault(r => r.User == u && r.Knows(id));
    if (run == null) return Helpers.Detail(404, "Nothing waits on " + field + " " + id + ".");
    if (answer && !run.Fits(id, b)) return Helpers.Detail(400, "answer does not fit");
    var reply = run.Accept(id, b);
    if (reply == null) return Helpers.Detail(404, "Nothing waits on " + field + " " + id + ".");
    var r2 = await reply;
    return r2 != null ? Helpers.Json(r2) : Helpers.Detail(409, "The run ended (" + run.StopReason + ").");
}

namespace Standin
{
    sealed class Sub
    {
        public readonly bool Attach;
        public readonly Channel<(string, string)> Ch = Channel.CreateUnbounded<(string, string)>();
        public Sub(bool attach) { Attach = attach; }
    }

    sealed class Turn { public string Role, Text, Id; }

    sealed class Box
    {
        public static readonly Dictionary<string, (string Pw, string Role, string Mfa)> Users = new()
        {
            ["alice"] = ("alice", "user", null), ["admin"] = ("admin", "admin", null),
            ["bob"] = ("bob", "user", "123456"), ["carol"] = ("carol", "user", "enrol"),
        };
        public static readonly string[] Models = { "standin-small", "standin-large" };
        readonly long _ttl;
        readonly byte[] _hmac = RandomNumberGenerator.GetBytes(32);
        readonly RSA _rsa = RSA.Create(2048);
        public readonly string Pem, KeyId, Boot = Helpers.Hex(RandomNumberGenerator.GetBytes(4));   // tells one start's ids from another's
        public readonly ConcurrentDictionary<string, (string User, string Role, long Exp)> Tokens = new();
        public readonly ConcurrentDictionary<string, bool> Refreshed = new();
        public readonly ConcurrentDictionary<string, string> Mfa = new();
        public readonly ConcurrentDictionary<string, string> Active = new();
        public readonly ConcurrentDictionary<string, Run> Runs = new();
        public readonly ConcurrentDictionary<string, List<Turn>> Turns = new();
        public readonly ConcurrentDictionary<string, (string Owner, byte[] Data)> Artifacts = new();
        public readonly JsonObject Log = new() { ["diagnostics"] = new JsonArray(), ["endpoint_reports"] = new JsonArray(), ["usb_events"] = new JsonArray() };
        public DateTime DownUntil;
        int _n, _runs;

        public Box(long ttl)
        {
            _ttl = ttl;
            Pem = _rsa.ExportSubjectPublicKeyInfoPem();
            KeyId = "standin-" + Helpers.Sha(_rsa.ExportSubjectPublicKeyInfo()).Substring(0, 8);
        }

        public int Next() => Interlocked.Increment(ref _n);
        public int NextRun() => Interlocked.Increment(ref _runs);

        public string Issue(string user, string role)
        {
            long now = Helpers.Now();
            string head = Helpers.B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string body = Helpers.B64Url(Encoding.UTF8.GetBytes(new JsonObject
            {
                ["sub"] = user, ["user_id"] = user, ["role"] = role, ["iat"] = now, ["exp"] = now + _ttl, ["jti"] = Next(),
            }.ToJsonString()));
            string tok = head + "." + body + "." + Helpers.B64Url(HMACSHA256.HashData(_hmac, Encoding.ASCII.GetBytes(head + "." + body)));
            Tokens[tok] = (user, role, now + _ttl);
            return tok;
        }

        /// The user of the request's bearer token, when this stand-in issued it and it has not expired.
        public string Auth(HttpContext ctx)
        {
            string h = ctx.Request.Headers.Authorization;
            if (h == null || !h.StartsWith("Bearer ")) return null;
            return Tokens.TryGetValue(h.Substring(7).Trim(), out var t) && t.Exp > Helpers.Now() ? t.User : null;
        }

        public Run Find(string user, string id) =>
            id == null ? null : Runs.Values.FirstOrDefault(r => r.User == user && r.Ids.Contains(id));

        public byte[] Sign(string canon) => _rsa.SignData(Encoding.UTF8.GetBytes(canon), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

        public async Task<IResult> Keep(HttpContext ctx, string list, bool diagnostics)
        {
            var u = Auth(ctx);
            if (u == null) return Helpers.Detail(401, "Not signed in.");
            var b = await Helpers.Body(ctx.Request);
            if (diagnostics && string.IsNullOrEmpty(Helpers.Str(b["message"])) && string.IsNullOrEmpty(Helpers.Str(b["stack"])))
                return Helpers.Detail(400, "An empty report.");
            lock (Log) ((JsonArray)Log[list]).Add(new JsonObject { ["user"] = u, ["at"] = Helpers.Now(), ["body"] = b });
            return Helpers.Json(new JsonObject { ["ok"] = true });
        }
    }

    /// One agent run. It goes on in its own task (Go); the loop stream and attaches only follow it (Subs).
    sealed class Run
    {
        readonly Box _box;
        public readonly int N;
        public readonly string User, Conv, RunId, Model;
        public string LoopId, State = "live", Awaiting, ApprovalId, RequestId, Reason, StopReason;
        public bool Done;
        public long Updated = Helpers.Now();
        public readonly List<string> Ids = new();
        public readonly List<Sub> Subs = new();
        public readonly List<(string, string)> Buffer = new();      // counted events, replayed on attach
        public readonly JsonArray Trace = new(), Steps = new(), Messages = new(), Announce = new();
        public readonly List<(string Id, string Turn, string Text)> Queue = new();
        public readonly List<string> Delivered = new(), Followups = new();
        public int Withdrawn, Cut;
        public string Point;                                          // where it stopped: null while working
        public DateTime? HeldSince;
        public readonly CancellationTokenSource Stop = new();
        readonly JsonObject _req;
        readonly Msg _msg;
        readonly string _line;
        readonly Dictionary<string, Task<JsonObject>> _replies = new();
        TaskCompletionSource<JsonObject> _input, _reply;
        TaskCompletionSource _resumed;
        JsonObject _pending;
        string _pauseId, _answer, _errId, _errText, _rid;
        List<(string Id, string Name, JsonObject Args)> _calls;
        int _k = 1, _pauses, _cursor, _busy;
        bool _tamper;
        DateTime _parkedAt;

        public Run(Box box, string user, JsonObject req)
        {
            _box = box; User = user; _req = req; N = box.NextRun();
            RunId = "run-" + N; LoopId = "loop-" + N + ".1";
            Ids.Add(RunId); Ids.Add(LoopId);
            Conv = Helpers.Str(req["context"]?["conversation_id"]) ?? "";
            // The chosen model is only recorded. It is named in answers and counted in
            // /models/activity, and the answer still comes from the commands in Script whichever
            // model is chosen.
            Model = Helpers.Str(req["model"]) ?? box.Active.GetValueOrDefault(user, Box.Models[0]);
            _msg = new Msg(Helpers.Str(req["message"]) ?? "");
            var mods = new Dictionary<string, string>();
            foreach (Match x in Regex.Matches(_msg.Line, @"(?<!\S)!(\w+)(?:=(\S+))?")) mods[x.Groups[1].Value] = x.Groups[2].Value;
            _line = Regex.Replace(_msg.Line, @"(?<!\S)!\w+(?:=\S+)?", "").Trim();
            Cut = int.TryParse(mods.GetValueOrDefault("cut"), out var c) ? c : 0;
            _busy = int.TryParse(mods.GetValueOrDefault("busy"), out var b) ? b : 0;
            _tamper = mods.ContainsKey("tamper");
        }

        public async Task Go()
        {
            try { await Script(); }
            catch (Exception e)
            {
                bool stopped = Stop.IsCancellationRequested;
                lock (this)
                {
                    State = "done"; Done = true; StopReason = stopped ? "stopped" : "error";
                    _errId = "err-" + N; _errText = stopped ? "stopped" : "The stand-in failed: " + e.Message;
                    _input = null;
                    Reach(stopped ? "stopped" : "error");
                }
            }
        }

        // ---- what a command does ----
        async Task Script()
        {
            var m = _msg;
            string line = _line;
            string cmd = line.Split(' ', 2)[0].ToLowerInvariant(), arg = line.Length > cmd.Length ? line.Substring(cmd.Length).Trim() : "";
            var turns = _box.Turns.GetOrAdd(User + "\n" + Conv, _ => new List<Turn>());
            int earlier;
            string lastAsked;
            lock (turns) { earlier = turns.Count; lastAsked = turns.LastOrDefault(t => t.Role == "user")?.Text; turns.Add(new Turn { Role = "user", Text = m.Text, Id = "ut-" + N }); }
            lock (this) Messages.Add(new JsonObject { ["id"] = "m-" + N + ".0", ["role"] = "user", ["content"] = m.Text });

            Emit("run_id", new JsonObject { ["run_id"] = RunId, ["loop_run_id"] = LoopId, ["conversation_id"] = Conv });
            Emit("meta", new JsonObject
            {
                ["run_id"] = RunId, ["loop_run_id"] = LoopId, ["conversation_id"] = Conv, ["user_turn_id"] = "ut-" + N,
                ["transcript"] = "complete",
            }, false);

            string answer;
            var (p, text) = Helpers.Split2(arg);
            switch (cmd)
            {
                case "read":
                {
                    await Think("I will read " + arg + " with read_file.", 300);
                    var (o, ok) = await Tool("read_file", new JsonObject { ["path"] = arg });
                    var lines = Helpers.Lines(o);
                    answer = !ok ? "Could not read " + arg + ": " + o
                        : arg + " has " + lines.Length + " lines, " + Helpers.Words(o) + " words and " + Encoding.UTF8.GetByteCount(o) +
                          " bytes; its first line is \"" + (lines.FirstOrDefault() ?? "") + "\" (sha256 " + Helpers.Sha(Encoding.UTF8.GetBytes(o)).Substring(0, 12) + ").";
                    break;
                }
                case "ls":
                {
                    var path = arg.Length > 0 ? arg : ".";
                    await Think("I will list " + path + " with list_dir.", 300);
                    var (o, ok) = await Tool("list_dir", new JsonObject { ["path"] = path });
                    var names = Helpers.Lines(o).Select(s => s.Trim()).Where(s => s.Length > 0).OrderBy(s => s, StringComparer.Ordinal).ToList();
                    answer = !ok ? "Could not list " + path + ": " + o
                        : path + " holds " + names.Count + " entries: " + string.Join(", ", names.Take(10)) + (names.Count > 10 ? ", …" : "") + ".";
                    break;
                }
                case "write":
                {
                    await Think("I will write " + Encoding.UTF8.GetByteCount(text) + " bytes to " + p + " with write_file.", 300);
                    var (o, ok) = await Tool("write_file", new JsonObject { ["path"] = p, ["content"] = text });
                    answer = ok ? "Wrote " + Encoding.UTF8.GetByteCount(text) + " bytes to " + p + " (" + Helpers.Lines(o).FirstOrDefault() + ")."
                        : "Could not write " + p + ": " + o;
                    break;
                }
                case "run":
                {
                    await Think("I will run `" + arg + "` with run_shell.", 300);
                    var (o, ok) = await Tool("run_shell", new JsonObject { ["command"] = arg });
                    var lines = Helpers.Lines(o);
                    var last = lines.LastOrDefault(s => s.Trim().Length > 0) ?? "";
                    answer = "`" + arg + "` " + (ok ? "gave " : "failed with ") + lines.Length + " output lines; the last reads \"" + last + "\".";
                    break;
                }
                case "approve":
                {
                    await Think("This needs your approval: " + arg, 300);
                    var id = "ap-" + N + "." + ++_pauses;
                    _pending = new JsonObject
                    {
                        ["approval_id"] = id, ["summary"] = arg,
                        ["actions"] = new JsonArray(
                            new JsonObject { ["id"] = "a1", ["tool"] = "run_shell", ["args"] = new JsonObject { ["command"] = arg }, ["capability"] = "run_shell" },
                            new JsonObject { ["id"] = "a2", ["tool"] = "write_file", ["args"] = new JsonObject { ["path"] = "notes.txt" }, ["capability"] = "write_file" }),
                    };
                    var b = await Pause("approval", "approval", id);
                    var ap = b["approvals"] as JsonObject;
                    bool Yes(string k) => ap?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
                    var always = (b["always"] as JsonArray)?.Select(Helpers.Str).Where(s => s != null).ToList() ?? new();
                    answer = "a1 (run_shell `" + arg + "`) " + (Yes("a1") ? "approved" : "denied") + "; a2 (write_file notes.txt) " +
                             (Yes("a2") ? "approved" : "denied") + "." + (always.Count > 0 ? " Always allowed here: " + string.Join(", ", always) + "." : "");
                    break;
                }
                case "ask":
                {
                    var parts = arg.Split('|').Select(s => s.Trim()).ToList();
                    await Think("I need an answer to go on: " + parts[0], 300);
                    var id = "q-" + N + "." + ++_pauses;
                    var opts = new JsonArray();
                    foreach (var o in parts.Skip(1).Where(s => s.Length > 0)) opts.Add(o);
                    _pending = new JsonObject
                    {
                        ["request_id"] = id, ["question_id"] = id + ".1", ["question"] = parts[0], ["options"] = opts,
                        ["multiple"] = false, ["allow_other"] = true,
                    };
                    var b = await Pause("question", "answer", id);
                    var other = Helpers.Str(b["other"]);
                    answer = other != null ? "You wrote: " + other.Trim() + " (" + Helpers.Words(other) + " words)."
                        : "You chose " + string.Join(", ", ((JsonArray)b["choice"]).Select(Helpers.Str)) + ".";
                    break;
                }
                case "slow":
                {
                    int n = Math.Clamp(int.TryParse(arg, out var k) ? k : 1, 1, 600);
                    for (int i = 1; i <= n; i++) await Think("Step " + i + " of " + n + ".", 1000);
                    Deliver();
                    lock (this)
                        answer = "Did " + n + " steps. " + (Followups.Count == 0 ? "No follow-ups arrived."
                            : "Follow-ups received: " + string.Join("; ", Followups.Select((f, i) => (i + 1) + ". \"" + f + "\" (" + Helpers.Words(f) + " words)")) + ".");
                    break;
                }
                case "park":
                {
                    await Think("Asking the model to go on.", 300);
                    var resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    lock (this)
                    {
                        State = "parked"; Reason = "model_unavailable"; _parkedAt = DateTime.UtcNow; _resumed = resumed;
                        Reach("parked");
                    }
                    using (Stop.Token.Register(() => resumed.TrySetCanceled())) await resumed.Task;
                    var secs = (int)(DateTime.UtcNow - _parkedAt).TotalSeconds;
                    await Think("The model is back; going on.", 300);
                    await Think("Finishing the task.", 300);
                    answer = "Resumed after " + secs + " s parked; " + Trace.Count + " steps in all.";
                    break;
                }
                case "fail":
                    await Think("Trying the task.", 300);
                    lock (this)
                    {
                        State = "done"; Done = true; StopReason = "error";
                        _errId = "err-" + N; _errText = "Run " + N + " failed as asked, after " + Trace.Count + " step(s).";
                        Reach("error");
                    }
                    return;
                case "doc":
                {
                    var sid = Conv.Length > 0 ? Conv : RunId;
                    var bytes = Encoding.UTF8.GetBytes(text);
                    await Think("Writing the document " + p + ".", 300);
                    _box.Artifacts[sid + "/" + p] = (User, bytes);
                    answer = "[" + p + "](" + Helpers.ArtifactHref(sid, p) + ") — " + bytes.Length + " bytes, sha256 " + Helpers.Sha(bytes).Substring(0, 12) + ".";
                    break;
                }
                case "down":
                {
                    int s = int.TryParse(arg, out var k) ? k : 10;
                    await Think("Restarting for " + s + " s after this answer.", 300);
                    // Down from the final on: this stream is left to finish, new requests get 503.
                    _box.DownUntil = DateTime.UtcNow.AddSeconds(s);
                    answer = "Going down for " + s + " s.";
                    break;
                }
                default:
                {
                    var words = Helpers.Words(m.Text);
                    var images = (_req["images"] as JsonArray)?.Select(Helpers.Str).Where(s => s != null).ToList() ?? new();
                    await Think("Reading your message: " + words + " words.", 300);
                    await Think("Looking at what came with it: " + images.Count + " image(s), " + m.Docs.Count + " document(s).", 300);
                    var sb = new StringBuilder("You wrote " + words + " words and " + m.Text.Length + " characters");
                    if (images.Count > 0) sb.Append("; " + images.Count + " image(s) of " + string.Join(", ", images.Select(Helpers.ImageBytes)) + " bytes");
                    if (m.Docs.Count > 0) sb.Append("; " + m.Docs.Count + " document(s): " + string.Join(", ", m.Docs.Select(d => d.Name + " (" + d.Text.Length + " chars)")));
                    if (m.Refs > 0) sb.Append("; " + m.Refs + " referenced file(s)");
                    if (m.HistoryLines > 0) sb.Append("; " + m.HistoryLines + " lines of recent conversation");
                    sb.Append(". The server holds " + earlier + " earlier turns of this conversation" +
                              (lastAsked != null ? ", the last you wrote being \"" + lastAsked.Split('\n')[0] + "\"" : "") + " (model " + Model + ").");
                    answer = sb.ToString();
                    break;
                }
            }
            Final(answer, turns);
        }

        // ---- the steps of a run ----
        public void Emit(string kind, JsonObject d, bool counted = true)
        {
            d["t"] = kind;
            var json = d.ToJsonString();
            lock (this)
            {
                if (counted) Buffer.Add((kind, json));
                foreach (var s in Subs) s.Ch.Writer.TryWrite((kind, json));
                Updated = Helpers.Now();
            }
        }

        async Task Think(string thought, int ms)
        {
            // A fixed sentence after a plain delay stands in for a model step, so nothing is
            // generated.
            await Task.Delay(ms, Stop.Token);
            Deliver();
            int step;
            lock (this)
            {
                step = Trace.Count;
                Trace.Add(new JsonObject { ["thought"] = thought, ["ms"] = ms });
                Steps.Add(new JsonObject { ["n"] = Steps.Count + 1, ["tool"] = "think", ["ok"] = true, ["observation"] = thought, ["ms"] = ms });
            }
            Emit("think", new JsonObject { ["thought"] = thought, ["ms"] = ms, ["step"] = step });
        }

        /// Follow-ups queued by inject reach the run at a step boundary.
        void Deliver()
        {
            lock (this)
                foreach (var q in Queue.ToList())
                {
                    Queue.Remove(q);
                    Delivered.Add(q.Id);
                    Followups.Add(q.Text);
                    var f = new JsonObject { ["id"] = q.Id, ["client_turn_id"] = q.Turn, ["text"] = q.Text, ["step"] = Trace.Count };
                    Announce.Add(new JsonObject { ["kind"] = "followup", ["payload"] = f.DeepClone() });
                    Messages.Add(new JsonObject { ["id"] = q.Id, ["role"] = "user", ["content"] = q.Text });
                    Emit("followup", f);
                }
        }

        /// One round of this machine's tools: a checkpoint, the signed calls, and the results the client sends back.
        async Task<(string, bool)> Tool(string name, JsonObject args)
        {
            int i = ++_pauses;
            string rid = "ct-" + _box.Boot + "-" + N + "." + i, cid = "c-" + _box.Boot + "-" + N + "." + i + ".1";
            var started = DateTime.UtcNow;
            lock (this)
            {
                _rid = rid;
                _calls = new() { (cid, name, args) };
                Messages.Add(new JsonObject
                {
                    ["id"] = "m-" + N + "." + i, ["role"] = "assistant", ["content"] = "",
                    ["tool_calls"] = new JsonArray(new JsonObject { ["id"] = cid, ["name"] = name, ["arguments"] = args.DeepClone() }),
                });
            }
            Emit("checkpoint", new JsonObject
            {
                ["id"] = LoopId, ["reason"] = "client_tools", ["thinkCount"] = Trace.Count, ["pausedCursor"] = Trace.Count, ["discover_done"] = false,
            });
            var b = await Pause("tools", null, rid);
            var res = b["results"]?[cid] as JsonObject;
            var obs = Helpers.Str(res?["observation"]) ?? "";
            bool ok = res?["success"] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
            lock (this)
            {
                Steps.Add(new JsonObject
                {
                    ["n"] = Steps.Count + 1, ["tool"] = name, ["args"] = args.DeepClone(), ["ok"] = ok,
                    ["observation"] = obs.Length > 200 ? obs.Substring(0, 200) : obs, ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds,
                });
                Messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = cid, ["content"] = obs });
            }
            return (obs, ok);
        }

        /// Stop and wait for the person or the client; with !busy the continuation is then held.
        async Task<JsonObject> Pause(string point, string awaiting, string id)
        {
            var input = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (this)
            {
                _input = input; _pauseId = id; Awaiting = awaiting;
                State = point == "tools" ? "awaiting_client_tools" : "paused";
                if (point == "approval") ApprovalId = id; else RequestId = id;
                Reach(point);
            }
            JsonObject b;
            using (Stop.Token.Register(() => input.TrySetCanceled())) b = await input.Task;
            if (_busy > 0)
            {
                HeldSince = DateTime.UtcNow;
                try
                {
                    for (int s = 1; s <= _busy; s++)
                    {
                        await Task.Delay(1000, Stop.Token);
                        Emit("token", new JsonObject { ["text"] = "(the model is busy: " + s + " s of " + _busy + ")" }, false);
                    }
                }
                finally { HeldSince = null; }
            }
            return b;
        }

        void Final(string answer, List<Turn> turns)
        {
            Deliver();
            lock (turns) turns.Add(new Turn { Role = "assistant", Text = answer, Id = "at-" + N });
            Emit("checkpoint", new JsonObject
            {
                ["id"] = LoopId, ["reason"] = "final", ["thinkCount"] = Trace.Count, ["answer"] = answer,
                ["checkpoint"] = new JsonObject { ["assistant_turn_id"] = "at-" + N, ["run_id"] = RunId, ["transcript"] = "persisted" },
            });
            lock (this)
            {
                _answer = answer; State = "done"; Done = true; StopReason = "completed";
                Messages.Add(new JsonObject { ["id"] = "m-" + N + ".end", ["role"] = "assistant", ["content"] = answer });
                Reach("final");
            }
        }

        /// The run stops at a point: every follower gets its closing frames, and a held continuation its reply.
        void Reach(string point)
        {
            Point = point;
            Updated = Helpers.Now();
            foreach (var s in Subs)
            {
                foreach (var f in Frames(s.Attach)) s.Ch.Writer.TryWrite(f);
                s.Ch.Writer.TryComplete();
            }
            Subs.Clear();
            if (_reply != null)
            {
                JsonObject r = null;
                if (point is "approval" or "question" or "tools" or "final")
                {
                    r = PointObj();
                    r["trace"] = Trace.DeepClone();
                    r["trace_cursor"] = _cursor;
                    r["announcements"] = Announce.DeepClone();
                }
                _reply.TrySetResult(r);
                _reply = null;
            }
        }

        /// The continuation-shaped object of where the run stands (attach final, continuation replies).
        JsonObject PointObj()
        {
            var o = new JsonObject { ["run_id"] = RunId, ["loop_run_id"] = LoopId };
            if (Point == "approval") o["pending_approval"] = _pending.DeepClone();
            else if (Point == "question") o["pending_question"] = _pending.DeepClone();
            else if (Point == "tools") o["pending_client_tools"] = new JsonObject { ["request_id"] = _rid, ["calls"] = Calls() };
            else
            {
                o["answer"] = _answer; o["text"] = _answer;
                o["assistant_turn_id"] = "at-" + N; o["transcript"] = "persisted";
            }
            return o;
        }

        /// The closing frames of the current point: the loop stream's own kinds, or an attach's final/parked/error + done.
        public IEnumerable<(string, string)> Frames(bool attach)
        {
            static (string, string) F(string k, JsonObject d) { d["t"] = k; return (k, d.ToJsonString()); }
            var list = new List<(string, string)>();
            switch (Point)
            {
                case "error":
                    list.Add(F("error", new JsonObject { ["id"] = _errId, ["error_id"] = _errId, ["error"] = _errText, ["message"] = _errText }));
                    break;
                case "parked":
                    list.Add(F("parked", new JsonObject { ["parked"] = true, ["reason"] = Reason, ["run_id"] = RunId, ["loop_run_id"] = LoopId }));
                    break;
                case "stopped":
                    if (attach) list.Add(F("error", new JsonObject { ["error"] = "stopped", ["error_id"] = null }));
                    break;
                default:
                    if (attach) list.Add(F("final", PointObj()));
                    else if (Point == "approval") list.Add(F("pending_approval", (JsonObject)_pending.DeepClone()));
                    else if (Point == "question") list.Add(F("pending_question", (JsonObject)_pending.DeepClone()));
                    else if (Point == "tools") list.Add(F("client_tools", new JsonObject { ["request_id"] = _rid, ["calls"] = Calls() }));
                    else list.Add(F("final", PointObj()));
                    break;
            }
            if (attach) list.Add(F("done", new JsonObject { ["run_id"] = RunId }));
            return list;
        }

        /// The round's calls, each with a freshly signed capability token (a new nonce on every delivery).
        JsonArray Calls()
        {
            var arr = new JsonArray();
            foreach (var c in _calls)
            {
                long now = Helpers.Now();
                var cap = new JsonObject
                {
                    ["v"] = 1, ["typ"] = "braribex.cap", ["key_id"] = _box.KeyId, ["tool"] = c.Name,
                    ["args_hash"] = "sha256:" + Helpers.Sha(Encoding.UTF8.GetBytes(Helpers.Canon(c.Args))),
                    ["request_id"] = _rid, ["call_id"] = c.Id, ["iat"] = now, ["exp"] = now + 600,
                    ["nonce"] = Helpers.Hex(RandomNumberGenerator.GetBytes(12)),
                };
                var sig = _box.Sign(Helpers.Canon(cap));
                if (_tamper) { sig[7] ^= 0x5a; _tamper = false; }
                arr.Add(new JsonObject
                {
                    ["id"] = c.Id, ["call_id"] = c.Id, ["request_id"] = _rid, ["name"] = c.Name,
                    ["arguments"] = c.Args.DeepClone(), ["cap"] = cap, ["cap_sig"] = Convert.ToBase64String(sig),
                });
            }
            return arr;
        }

        // ---- what the handlers ask of it ----
        public bool Knows(string id) { lock (this) return _pauseId == id && _input != null || _replies.ContainsKey(id); }

        public bool Fits(string id, JsonObject b)
        {
            lock (this)
            {
                if (_pauseId != id || _input == null || Point != "question") return true;
                var other = Helpers.Str(b["other"]);
                if (other != null) return other.Trim().Length > 0;
                var choice = (b["choice"] as JsonArray)?.Select(Helpers.Str).ToList();
                var opts = ((JsonArray)_pending["options"]).Select(Helpers.Str).ToList();
                return choice != null && choice.Count == 1 && choice.All(x => x != null && opts.Contains(x));
            }
        }

        /// Hand a continuation to the waiting run; the task gives the reply (null when the run ended instead).
        public Task<JsonObject> Accept(string id, JsonObject b)
        {
            lock (this)
            {
                if (_replies.TryGetValue(id, out var t)) return t;
                if (_pauseId != id || _input == null || Done) return null;
                _reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                _replies[id] = _reply.Task;
                _cursor = Trace.Count;
                Announce.Clear();
                State = "live"; Awaiting = null; ApprovalId = null; RequestId = null; Point = null;
                var input = _input;
                _input = null;
                input.TrySetResult(b);
                return _replies[id];
            }
        }

        public void Unpark()
        {
            LoopId = "loop-" + N + "." + ++_k;
            Ids.Add(LoopId);
            Buffer.Clear();
            State = "live"; Reason = null; Point = null;
            _resumed.TrySetResult();
        }

        public JsonObject Row() => new()
        {
            ["run_id"] = RunId, ["loop_run_id"] = LoopId, ["conversation_id"] = Conv, ["state"] = Done ? "done" : State,
            ["awaiting"] = Awaiting, ["done"] = Done, ["approval_id"] = ApprovalId,
            ["request_id"] = State == "awaiting_client_tools" ? _rid : RequestId, ["reason"] = Reason, ["stop_reason"] = StopReason,
            ["updated_at"] = Updated,
        };
    }

    /// The person's text taken out of the composed message: the blocks the client puts in front of it are dropped,
    /// attached documents split off; Line is the first line (the command).
    sealed class Msg
    {
        public string Text, Line;
        public int HistoryLines, Refs;
        public readonly List<(string Name, string Text)> Docs = new();

        public Msg(string m)
        {
            m = m.Replace("\r\n", "\n");
            if (m.StartsWith("[recent conversation"))
            {
                int e = m.IndexOf("[/recent conversation]\n\n");
                if (e >= 0) { HistoryLines = m.Substring(0, e).Split('\n').Length - 2; m = m.Substring(e + 24); }
            }
            if (m.StartsWith("[referenced files"))
            {
                int e = m.IndexOf("]\n\n");
                if (e >= 0) { Refs = m.Substring(0, e).Split(',').Length; m = m.Substring(e + 3); }
            }
            if (m.StartsWith("[workspace context]"))
            {
                int e = m.IndexOf("[/workspace context]\n\n");
                if (e >= 0) m = m.Substring(e + 22);
            }
            int d = m.IndexOf("\n\n[attached file: ");
            if (d >= 0)
            {
                foreach (var part in m.Substring(d + 2).Split("\n\n[attached file: "))
                {
                    var p = part.StartsWith("[attached file: ") ? part.Substring(16) : part;
                    int nl = p.IndexOf("]\n");
                    Docs.Add(nl >= 0 ? (p.Substring(0, nl), p.Substring(nl + 2)) : ("document", p));
                }
                m = m.Substring(0, d);
            }
            Text = m;
            Line = m.Split('\n')[0].Trim();
        }
    }

    static class Helpers
    {
        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public static IResult Json(JsonNode o, int status = 200) => Results.Content(o.ToJsonString(), "application/json; charset=utf-8", null, status);
        public static IResult Detail(int status, string d) => Json(new JsonObject { ["detail"] = d }, status);
        public static string Str(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
        public static string Sha(byte[] b) => Hex(SHA256.HashData(b));
        public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        public static int Words(string s) => s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
        public static string ArtifactHref(string sid, string name) => "/api/artifacts/" + Uri.EscapeDataString(sid) + "/" + Uri.EscapeDataString(name);

        public static string[] Lines(string s)
        {
            if (string.IsNullOrEmpty(s)) return Array.Empty<string>();
            var l = s.Replace("\r\n", "\n").Split('\n');
            return s.EndsWith("\n") ? l.Take(l.Length - 1).ToArray() : l;
        }

        /// "P :: TEXT" into its two halves.
        public static (string, string) Split2(string s)
        {
            int i = s.IndexOf("::");
            return i < 0 ? (s.Trim(), "") : (s.Substring(0, i).Trim(), s.Substring(i + 2).Trim());
        }

        public static async Task<JsonObject> Body(HttpRequest r)
        {
            try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        public static async Task<byte[]> Bytes(IFormFile f)
        {
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            return ms.ToArray();
        }

        public static int ImageBytes(string s)
        {
            var b64 = s.Substring(s.IndexOf(',') + 1);
            try { return Convert.FromBase64String(b64).Length; } catch (FormatException) { return b64.Length; }
        }

        /// Length and format read from a RIFF/WAVE header; null for anything else.
        public static string Wav(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int ch = 0, rate = 0, byteRate = 0, p = 12;
            long data = -1;
            while (p + 8 <= b.Length)
            {
                var id = Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt " && p + 24 <= b.Length) { ch = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); byteRate = BitConverter.ToInt32(b, p + 16); }
                else if (id == "data") { data = Math.Min(len, b.Length - p - 8); break; }
                if (len < 0) break;
                p += 8 + len + (len & 1);
            }
            if (byteRate <= 0 || data < 0) return null;
            return "(wav: " + (data / (double)byteRate).ToString("0.00", CultureInfo.InvariantCulture) + " s, " + rate + " Hz, " + ch + " ch)";
        }

        /// The canonical encoding the client verifies capability tokens over (sorted keys, no spaces, ASCII only).
        public static string Canon(JsonNode n)
        {
            switch (n)
            {
                case null: return "null";
                case JsonObject o: return "{" + string.Join(",", o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Esc(p.Key) + ":" + Canon(p.Value))) + "}";
                case JsonArray a: return "[" + string.Join(",", a.Select(Canon)) + "]";
            }
            var v = (JsonValue)n;
            return v.GetValueKind() switch
            {
                JsonValueKind.String => Esc(v.GetValue<string>()),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                _ => v.ToJsonString(),
            };
        }

        static string Esc(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\b') sb.Append("\\b");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\f') sb.Append("\\f");
                else if (c == '\r') sb.Append("\\r");
                else if (c < 0x20 || c >= 0x7f) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // ---- server-sent events ----
        public static async Task StartSse(HttpContext ctx)
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            await ctx.Response.Body.FlushAsync();
        }

        public static async Task Frame(HttpContext ctx, string kind, string json)
        {
            await ctx.Response.WriteAsync("event: " + kind + "\ndata: " + json + "\n\n");
            await ctx.Response.Body.FlushAsync();
        }

        /// Write a follower's frames until the run reaches a point, with a ping every 15 s; with cut > 0 the
        /// connection is dropped after that many frames.
        public static async Task Pump(HttpContext ctx, Sub sub, int cut)
        {
            var ct = ctx.RequestAborted;
            int sent = 0;
            try
            {
                while (true)
                {
                    var more = sub.Ch.Reader.WaitToReadAsync(ct).AsTask();
                    if (await Task.WhenAny(more, Task.Delay(15000, ct)) != more)
                    {
                        if (ct.IsCancellationRequested) return;
                        await ctx.Response.WriteAsync(": ping\n\n");
                        await ctx.Response.Body.FlushAsync();
                        continue;
                    }
                    if (!await more) return;
                    while (sub.Ch.Reader.TryRead(out var f))
                    {
                        await Frame(ctx, f.Item1, f.Item2);
                        if (cut > 0 && ++sent >= cut) { await Task.Delay(100); ctx.Abort(); return; }
                    }
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
