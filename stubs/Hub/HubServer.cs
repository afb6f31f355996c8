// Stands in for the Windows Monitor hub: a small working copy of the hub API that the desktop
// client calls, serving the customers, servers, checks and alerts of a JSON data file. Written
// from the client's callers; every answer is computed from the data file relative to now.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace WindowsMonitor.Hub;

public static class HubServer
{
    /// <summary>Builds the stand-in bound to <paramref name="url"/>, serving <paramref name="dataPath"/>; not yet started.</summary>
    public static WebApplication Create(string dataPath, string url)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var hub = new HubState(JsonSerializer.Deserialize<HubData>(File.ReadAllText(dataPath), options)
            ?? throw new InvalidDataException("No hub data in " + dataPath));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var release = app.Configuration.GetSection("DesktopRelease");

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            var open = path.StartsWith("/api/desktop/", StringComparison.OrdinalIgnoreCase)
                || (HttpMethods.IsPost(ctx.Request.Method) && path.Equals("/api/auth/token", StringComparison.OrdinalIgnoreCase));
            var caller = open ? null : hub.Authenticate(ctx.Request);
            if (!open && caller is null)
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { error = "API key invalid" });
                return;
            }
            ctx.Items[nameof(Caller)] = caller;
            if (hub.Data.FailingPaths?.Contains(path, StringComparer.OrdinalIgnoreCase) == true)
            {
                await Error(500, "This section could not be read").ExecuteAsync(ctx);
                return;
            }
            await next();
        });

        var api = app.MapGroup("/api");
        api.MapPost("/auth/token", (SignIn body) => hub.SignIn(body));
        api.MapDelete("/auth/token", (HttpContext c) => Who(c).Token is { } t && hub.Tokens.TryRemove(t, out _)
            ? Results.NoContent() : Error(400, "Only a token issued by the hub can be revoked"));

        api.MapGet("/servers", (HttpContext c) => hub.Data.Servers.Where(s => Who(c).Sees(s.CustomerId)).Select(s => hub.ServerJson(s, DateTime.UtcNow)));
        api.MapGet("/servers/{id:int}", (HttpContext c, int id) => OnServer(c, id, (s, now) => hub.ServerJson(s, now)));
        api.MapGet("/servers/{id:int}/metrics", (HttpContext c, int id, int? limit, string? from, string? to) =>
            Range(from, to, out var f, out var t) ?? OnServer(c, id, (s, now) => hub.Samples(s, now).Where(m => m.Timestamp >= f && m.Timestamp <= t).Take(limit ?? 100)));
        api.MapGet("/servers/{id:int}/metrics/aggregate", (HttpContext c, int id, string? from, string? to) =>
            Range(from, to, out var f, out var t) ?? OnServer(c, id, (s, now) =>
            {
                var m = hub.Samples(s, now).Where(m => m.Timestamp >= f && m.Timestamp <= t).ToList();
                return new
                {
                    avgCpuPercent = m.Count > 0 ? Math.Round(m.Average(x => x.CpuPercent), 1) : 0, maxCpuPercent = m.Count > 0 ? m.Max(x => x.CpuPercent) : 0,
                    avgMemoryPercent = m.Count > 0 ? Math.Round(m.Average(x => x.MemoryPercent), 1) : 0, maxMemoryPercent = m.Count > 0 ? m.Max(x => x.MemoryPercent) : 0,
                    sampleCount = m.Count
                };
            }));
        api.MapGet("/servers/{id:int}/services", (HttpContext c, int id) => OnServer(c, id, (s, now) => L(s.Services).OrderBy(v => v.Name).Select(v => new
        {
            serviceName = v.Name, displayName = v.Display, status = v.Status, startType = v.StartType, isConfigured = v.Configured ?? false,
            changedAt = now.AddMinutes(-v.ChangedAgo), lastSeenAt = hub.LastSeen(s, now)
        })));
        string[] severities = ["Critical", "Important", "Moderate", "Low"];
        api.MapGet("/servers/{id:int}/updates", (HttpContext c, int id) => OnServer(c, id, (s, now) => L(s.Updates)
            .OrderBy(u => Array.IndexOf(severities, u.Severity) is var i and >= 0 ? i : 9).ThenByDescending(u => u.Days)
            .Select(u => new { kbArticleId = u.Kb, title = u.Title, severity = u.Severity, firstSeenAt = now.AddDays(-u.Days), lastSeenAt = hub.LastSeen(s, now) })));
        api.MapGet("/servers/{id:int}/processes", (HttpContext c, int id) => OnServer(c, id, (s, now) => new
        {
            timestamp = s.Processes is null ? (DateTime?)null : hub.LastSeen(s, now),
            processes = L(s.Processes).OrderByDescending(p => p.Cpu).Select(p => new { processId = p.Pid, name = p.Name, cpuPercent = p.Cpu, workingSetBytes = (long)(p.Mb * Mb) })
        }));
        api.MapGet("/servers/{id:int}/events", (HttpContext c, int id, int? limit) => OnServer(c, id, (s, now) => L(s.Events).Where(e => e.Level is "Critical" or "Error").OrderBy(e => e.Ago).Take(limit ?? 50)
            .Select(e => new { timeCreated = now.AddMinutes(-e.Ago), level = e.Level, source = e.Source, eventId = e.EventId, message = e.Message })));
        api.MapGet("/servers/{id:int}/certificates", (HttpContext c, int id) => OnServer(c, id, (s, now) => L(s.Certificates).OrderBy(x => x.Days).Select(x =>
        {
            var notAfter = now.AddDays(x.Days).AddMinutes(30);
            return new { thumbprint = x.Thumbprint, store = x.Store, subject = x.Subject, notAfter, daysUntilExpiry = (int)Math.Floor((notAfter - now).TotalDays), bindings = L(x.Bindings) };
        })));
        api.MapGet("/servers/{id:int}/checks", (HttpContext c, int id) => OnServer(c, id, (s, now) =>
            L(s.Checks).Select(x => new { name = x.Name, status = x.Status, message = x.Message, checkedAt = hub.LastSeen(s, now) })));
        api.MapGet("/servers/{id:int}/disk-forecast", (HttpContext c, int id) => OnServer(c, id, (s, now) =>
        {
            var samples = hub.Samples(s, now).ToList();
            if (samples.Count < 2) return new List<object>();
            var (first, last) = (samples[^1], samples[0]);
            var days = (last.Timestamp - first.Timestamp).TotalDays;
            return last.DiskMetrics.Select((d, i) =>
            {
                var growth = (d.UsedBytes - first.DiskMetrics[i].UsedBytes) / days;
                return (object)new { driveName = d.DriveName, growthBytesPerDay = Math.Round(growth), daysUntilFull = growth > 0 ? Math.Round((d.TotalBytes - d.UsedBytes) / growth, 1) : (double?)null };
            }).ToList();
        }));

        api.MapGet("/uptime", (HttpContext c, string? range) => hub.Uptime(Who(c), range ?? "24h", false));
        api.MapGet("/sites/uptime", (HttpContext c, string? range) => hub.Uptime(Who(c), range ?? "24h", true));
        api.MapGet("/sites", (HttpContext c) => hub.Data.Sites.Where(x => Who(c).Sees(hub.CustomerOf(x))).Select(x => hub.CheckJson(x, DateTime.UtcNow)));
        api.MapGet("/endpoints", (HttpContext c) => hub.Data.Endpoints.Where(x => Who(c).Sees(hub.CustomerOf(x))).Select(x => hub.CheckJson(x, DateTime.UtcNow)));
        api.MapGet("/sites/{id:int}/history", (HttpContext c, int id, string? from, int? limit) => hub.History(Who(c), hub.Data.Sites, id, from, limit));
        api.MapGet("/endpoints/{id:int}/history", (HttpContext c, int id, string? from, int? limit) => hub.History(Who(c), hub.Data.Endpoints, id, from, limit));

        api.MapGet("/alerts", (HttpContext c, string? status) => hub.Data.Alerts
            .Where(a => Who(c).Sees(hub.Rule(a.RuleId).CustomerId) && (string.IsNullOrEmpty(status) || a.Status.Equals(status, StringComparison.OrdinalIgnoreCase)))
            .Select(a => hub.AlertJson(a, DateTime.UtcNow)).OrderByDescending(a => a.TriggeredAt));
        api.MapGet("/alert-rules", (HttpContext c) => hub.Data.AlertRules.Where(r => Who(c).Sees(r.CustomerId)).Select(r =>
        {
            var s = hub.Data.Servers.FirstOrDefault(x => x.Id == r.ServerId);
            return new
            {
                id = r.Id, customerName = hub.CustomerName(r.CustomerId), name = r.Name, serverName = s?.MachineName, serverAlias = s?.Alias, metricType = r.MetricType,
                threshold = r.Threshold, target = r.Target, durationMinutes = r.DurationMinutes, aggregation = r.Aggregation, severity = r.Severity, isEnabled = r.IsEnabled, tag = r.Tag
            };
        }));
        api.MapPost("/alerts/{id:long}/ack", (HttpContext c, long id, Ack? body) =>
        {
            var who = Who(c);
            if (who.ReadOnly) return Error(403, "This API key is read-only: it cannot acknowledge alerts");
            if (hub.Data.Alerts.FirstOrDefault(a => a.Id == id && who.Sees(hub.Rule(a.RuleId).CustomerId)) is not { } alert) return Error(404, "Alert not found");
            var now = DateTime.UtcNow;
            hub.Acks[id] = new Ack(body?.Note, string.IsNullOrWhiteSpace(body?.By) ? who.Name : body.By, now);
            return Results.Ok(hub.AlertJson(alert, now));
        });

        api.MapGet("/desktop/latest", () => Release(release, app.Environment.ContentRootPath) is { } r
            ? Results.Ok(new { version = r.Version, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(r.Path))) })
            : Error(404, "No desktop release is configured"));
        api.MapGet("/desktop/download", () => Release(release, app.Environment.ContentRootPath) is { } r
            ? Results.File(r.Path, "application/octet-stream", Path.GetFileName(r.Path))
            : Error(404, "No desktop release is configured"));
        return app;

        IResult OnServer(HttpContext c, int id, Func<Server, DateTime, object> answer) =>
            hub.Data.Servers.FirstOrDefault(s => s.Id == id && Who(c).Sees(s.CustomerId)) is { } s ? Results.Ok(answer(s, DateTime.UtcNow)) : Error(404, "Server not found");
    }

    internal const double Mb = 1024 * 1024, Gb = Mb * 1024;

    internal static Caller Who(HttpContext c) => (Caller)c.Items[nameof(Caller)]!;

    internal static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    internal static List<T> L<T>(List<T>? list) => list ?? [];

    internal static bool TryTime(string? text, out DateTime time)
    {
        time = default;
        return text is null || DateTime.TryParse(text.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time);
    }

    /// <summary>Null when both bounds parse (missing ones are open), else the 400 to answer.</summary>
    static IResult? Range(string? from, string? to, out DateTime f, out DateTime t)
    {
        var ok = TryTime(from, out f) & TryTime(to, out t);
        if (from is null) f = DateTime.MinValue;
        if (to is null) t = DateTime.MaxValue;
        return ok ? null : Error(400, "from and to must be ISO-8601 times");
    }

    static (string Version, string Path)? Release(IConfigurationSection s, string root) =>
        s["Version"] is { Length: > 0 } v && s["File"] is { Length: > 0 } f && Path.GetFullPath(f, root) is var p && File.Exists(p) ? (v, p) : null;
}
