// Stands in for the Windows Monitor hub: its state (the data file, issued tokens, acknowledgements)
// and what it computes from them: metric samples, check results, uptime reports, alerts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using static WindowsMonitor.Hub.HubServer;

namespace WindowsMonitor.Hub;

sealed class HubState(HubData data)
{
    static readonly Dictionary<string, (int Seconds, int Bucket)> Ranges =
        new() { ["1h"] = (3600, 60), ["24h"] = (86400, 900), ["7d"] = (604800, 10800), ["30d"] = (2592000, 86400) };

    public HubData Data => data;
    public ConcurrentDictionary<string, (User User, DateTime Expires)> Tokens { get; } = new();
    public ConcurrentDictionary<long, Ack> Acks { get; } = new();

    public Caller? Authenticate(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = auth[7..].Trim();
            return Tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? new([.. t.User.Customers], false, token, t.User.DisplayName) : null;
        }
        var key = request.Headers["X-API-Key"].ToString();
        return data.Customers.SelectMany(c => c.Keys.Where(k => key.Length > 0 && k.Key == key).Select(k => new Caller([c.Id], k.ReadOnly, null, c.Name))).FirstOrDefault();
    }

    public IResult SignIn(SignIn body)
    {
        var user = data.Users.FirstOrDefault(u => u.Username.Equals(body.Username, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
        if (user is null) return Error(401, "Invalid username or password");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var expiresAt = DateTime.UtcNow.AddDays(data.TokenDays);
        Tokens[token] = (user, expiresAt);
        return Results.Ok(new
        {
            token, expiresAt,
            user = new { username = user.Username, displayName = user.DisplayName, isAdmin = user.IsAdmin, customers = user.Customers.Select(id => new { id, name = CustomerName(id) }) }
        });
    }

    public string CustomerName(int id) => data.Customers.First(c => c.Id == id).Name;
    public Rule Rule(int id) => data.AlertRules.First(r => r.Id == id);
    public int CustomerOf(Check c) => c.ServerId is { } s ? data.Servers.First(x => x.Id == s).CustomerId : c.CustomerId;
    public DateTime LastSeen(Server s, DateTime now) => Minute(now).AddMinutes(-s.LastSeenMinutesAgo);
    bool Offline(Server s, DateTime now) => now - LastSeen(s, now) > TimeSpan.FromMinutes(data.OfflineAfterMinutes);
    static DateTime Minute(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);

    /// <summary>A deterministic wobble in [-1, 1] for minute <paramref name="m"/>, so a sample keeps its values between calls.</summary>
    static double W(long m, int id, int salt) => Math.Sin(m * 0.37 + id * 1.3 + salt) * 0.6 + Math.Sin(m * 1.91 + salt * 2.1) * 0.4;
    static double Pct(double v) => Math.Round(Math.Clamp(v, 0.5, 100), 1);
    static double? R(double? v) => v is { } x ? Math.Round(x, 1) : null;

    /// <summary>One sample a minute up to the server's last report, newest first.</summary>
    public IEnumerable<MetricSample> Samples(Server s, DateTime now)
    {
        var last = LastSeen(s, now);
        var memTotal = (long)(s.MemoryGb * Gb);
        for (var k = 0; k < data.SampleMinutes; k++)
        {
            var t = last.AddMinutes(-k);
            var m = t.Ticks / TimeSpan.TicksPerMinute;
            var (days, cpu, mem) = ((now - t).TotalDays, Pct(s.Cpu + s.CpuSwing * W(m, s.Id, 0)), Pct(s.Memory + 2 * W(m, s.Id, 1)));
            var disks = L(s.Disks).Select((d, i) =>
            {
                var (total, used, lat) = ((long)(d.TotalGb * Gb), (long)((d.UsedGb - d.GrowthGbPerDay * days) * Gb), d.LatencyMs * (1 + 0.4 * W(m, s.Id, 10 + i)));
                return new DiskUse(d.Name, used, total, Math.Round(100.0 * used / total, 1), R(lat), R(lat * 1.4), R(lat * 3), R(lat * 4.2),
                    R(lat / 8), R(lat * 2.5e6), R(lat * 1.5e6), lat is { } l ? Pct(l * 4) : null);
            }).ToList();
            var nics = L(s.Nics).Select((n, i) =>
            {
                var (rx, tx) = (Math.Round(n.RxMbps * 125_000 * (1 + 0.35 * W(m, s.Id, 20 + i))), Math.Round(n.TxMbps * 125_000 * (1 + 0.35 * W(m, s.Id, 30 + i))));
                var errors = W(m, s.Id, 40 + i) > 0.3 ? n.Errors : 0;
                return new NicUse(n.Name, rx, tx, Math.Round(rx * 1.8), Math.Round(tx * 1.8), (long)(n.LinkMbps * 1e6), errors, errors / 2);
            }).ToList();
            yield return new(m * 100 + s.Id, s.Id, t, cpu, (long)(memTotal * mem / 100), memTotal, mem,
                Pct(cpu + s.CpuSwing * (1 + W(m, s.Id, 2)) / 2), Pct(mem + 1 + W(m, s.Id, 3)), disks, nics);
        }
    }

    public object ServerJson(Server s, DateTime now)
    {
        var last = LastSeen(s, now);
        var endpoints = data.Endpoints.Where(e => e.ServerId == s.Id).ToList();
        return new
        {
            id = s.Id, machineName = s.MachineName, customerId = s.CustomerId, customerName = CustomerName(s.CustomerId), alias = s.Alias, description = s.Description,
            firstSeen = now.AddDays(-s.FirstSeenDays), lastSeen = last, isActive = !Offline(s, now), inMaintenance = Cat(ServerSpans(s, now), DateTime.MinValue, now.AddSeconds(-1), now) == 3,
            osName = s.OsName, osVersion = s.OsVersion, osBuild = s.OsBuild, lastBootAt = now.AddHours(-s.BootedHours),
            rebootPending = s.RebootPendingHours is not null, rebootPendingSince = s.RebootPendingHours is { } h ? now.AddHours(-h) : (DateTime?)null,
            agentVersion = s.AgentVersion, cpuModel = s.CpuModel, logicalProcessors = s.LogicalProcessors, tags = L(s.Tags),
            endpointCount = endpoints.Count, endpointsDown = endpoints.Count(e => CheckResults(e, now).FirstOrDefault()?.Success == false),
            notes = s.Notes, address = s.Address, pendingUpdates = L(s.Updates).Count,
            shutdownNotice = s.ShutdownNotice, shutdownNoticeAt = s.ShutdownNotice is null ? (DateTime?)null : last
        };
    }

    static List<Span> Spans(List<Outage>? outages, DateTime now) => L(outages).Select(o =>
    {
        var start = now.AddMinutes(-o.Ago);
        return new Span(o.Kind, o.Title, start, o.Minutes is { } m ? start.AddMinutes(m) : null, o.Code, o.Details ?? "");
    }).ToList();

    /// <summary>The data file's outages, plus an ongoing one when the server stopped reporting.</summary>
    List<Span> ServerSpans(Server s, DateTime now)
    {
        var spans = Spans(s.Outages, now);
        if (Offline(s, now))
            spans.Add(new(s.ShutdownNotice == "ServiceStop" ? "agentStopped" : "down", "Stopped reporting", LastSeen(s, now), null, null,
                $"No report for more than {data.OfflineAfterMinutes} minutes"));
        return spans;
    }

    /// <summary>One check a minute over the check history, newest first; failing inside an outage.</summary>
    public IEnumerable<Result> CheckResults(Check c, DateTime now)
    {
        if (!c.IsEnabled) yield break;
        var spans = Spans(c.Outages, now);
        for (var k = 0; k < data.CheckHistoryMinutes; k++)
        {
            var t = Minute(now).AddMinutes(-k);
            var ms = Math.Round(c.Ms * (1 + 0.3 * W(t.Ticks / TimeSpan.TicksPerMinute, c.Id, 50)), 1);
            var o = spans.FirstOrDefault(x => Weight(x.Kind) is 1 or 2 && t >= x.Start && (x.End is null || t < x.End));
            yield return o is null ? new(t, true, 200, ms, "OK") : new(t, false, o.Code, o.Code is null ? null : ms, o.Details);
        }
    }

    public Dictionary<string, object?> CheckJson(Check c, DateTime now)
    {
        var latest = CheckResults(c, now).FirstOrDefault();
        var json = new Dictionary<string, object?>
        {
            ["id"] = c.Id, ["name"] = c.Name, ["url"] = c.Url, ["status"] = latest is null ? "Unknown" : latest.Success ? "Up" : "Down", ["isEnabled"] = c.IsEnabled,
            ["responseMs"] = latest?.ResponseMs, ["message"] = latest?.Message, ["lastCheckedAt"] = latest?.CheckedAt, ["customerName"] = CustomerName(CustomerOf(c))
        };
        if (data.Servers.FirstOrDefault(s => s.Id == c.ServerId) is { } server)
            (json["serverId"], json["machineName"], json["serverAlias"]) = (server.Id, server.MachineName, server.Alias);
        return json;
    }

    public IResult History(Caller who, List<Check> list, int id, string? from, int? limit)
    {
        if (!TryTime(from, out var f)) return Error(400, "from must be an ISO-8601 time");
        return list.FirstOrDefault(x => x.Id == id && who.Sees(CustomerOf(x))) is { } c
            ? Results.Ok(CheckResults(c, DateTime.UtcNow).Where(r => from is null || r.CheckedAt >= f).Take(limit ?? 100))
            : Error(404, "Not found");
    }

    public AlertOut AlertJson(Alert a, DateTime now)
    {
        var rule = Rule(a.RuleId);
        var server = data.Servers.FirstOrDefault(s => s.Id == a.ServerId);
        var site = data.Sites.FirstOrDefault(s => s.Id == a.SiteId);
        Acks.TryGetValue(a.Id, out var ack);
        return new(a.Id, a.RuleId, rule.Name, CustomerName(rule.CustomerId), rule.Severity, rule.MetricType, a.ServerId ?? 0, server?.MachineName ?? site?.Name ?? "",
            server?.Alias, a.SiteId, site?.Name, a.Target ?? rule.Target, a.Status, a.Message, a.Value, now.AddMinutes(-a.Ago),
            a.ResolvedAgo is { } r ? now.AddMinutes(-r) : null, ack?.At, ack?.By, ack?.Note);
    }

    /// <summary>0 up, 1 unreachable, 2 down, 3 maintenance (what an outage of this kind counts as).</summary>
    static int Weight(string kind) => kind switch
    {
        "maintenance" => 3, "down" or "crash" or "powerLoss" => 2, "unreachable" or "agentStopped" => 1, _ => 0
    };

    /// <summary>What time <paramref name="t"/> counts as: the worst outage over it, or 4 before tracking began.</summary>
    static int Cat(List<Span> spans, DateTime since, DateTime t, DateTime now) =>
        t < since ? 4 : spans.Where(x => t >= x.Start && t < (x.End ?? now)).Select(x => Weight(x.Kind)).DefaultIfEmpty(0).Max();

    /// <summary>Seconds of [a, b) that count as each of <see cref="Cat"/>'s categories.</summary>
    static double[] Measure(List<Span> spans, DateTime since, DateTime a, DateTime b, DateTime now)
    {
        var points = spans.SelectMany(x => new[] { x.Start, x.End ?? now }).Append(since).Append(a).Append(b)
            .Where(p => p >= a && p <= b).Distinct().Order().ToList();
        var seconds = new double[5];
        for (var i = 0; i + 1 < points.Count; i++)
            seconds[Cat(spans, since, points[i] + (points[i + 1] - points[i]) / 2, now)] += (points[i + 1] - points[i]).TotalSeconds;
        return seconds;
    }

    static double? UptimePercent(double[] m) => m[0] + m[1] + m[2] is var counted and > 0 ? Math.Round(100 * m[0] / counted, 3) : null;

    public IResult Uptime(Caller who, string range, bool sites)
    {
        if (!Ranges.TryGetValue(range, out var r)) return Error(400, "range must be 1h, 24h, 7d or 30d");
        var now = DateTime.UtcNow;
        var from = now.AddSeconds(-r.Seconds);

        Dictionary<string, object?> Row(int customerId, DateTime since, List<Span> spans, Func<Alert, bool> mine)
        {
            var incidents = spans.Where(x => x.Start < now && (x.End ?? now) > from).OrderByDescending(x => x.Start).ToList();
            var buckets = Enumerable.Range(0, r.Seconds / r.Bucket).Select(i =>
            {
                var (a, b) = (from.AddSeconds(i * r.Bucket), from.AddSeconds((i + 1) * r.Bucket));
                var m = Measure(spans, since, a, b, now);
                var lost = (m[1] + m[2]) / Math.Max(1, m[0] + m[1] + m[2]);
                return new
                {
                    start = a,
                    status = m[4] >= r.Bucket ? "none" : lost == 0 ? (m[3] > 0 ? "maintenance" : "up") : m[2] == 0 ? "unreachable" : lost >= 0.5 ? "major" : lost >= 0.1 ? "partial" : "minor",
                    uptimePercent = UptimePercent(m), downSeconds = (int)m[2], unreachableSeconds = (int)m[1], maintenanceSeconds = (int)m[3], untrackedSeconds = (int)m[4],
                    incidents = incidents.Select((x, k) => x.Start < b && (x.End ?? now) > a ? k : -1).Where(k => k >= 0).ToList()
                };
            }).ToList();
            var total = Measure(spans, since, from, now, now);
            var counted = incidents.ToDictionary(x => x, x => x.Kind == "maintenance" ? 0 : (int)(((x.End ?? now) - x.Start).TotalSeconds - Measure(spans, DateTime.MinValue, x.Start, x.End ?? now, now)[3]));
            var (status, title) = Cat(spans, since, now.AddSeconds(-1), now) switch
            {
                4 => ("notTracked", "Not tracked yet"), 3 => ("maintenance", "In maintenance"), 2 => ("down", "Down"), 1 => ("unreachable", "Unreachable"), _ => ("up", "Operational")
            };
            return new()
            {
                ["customerId"] = customerId, ["customerName"] = CustomerName(customerId), ["status"] = status, ["statusTitle"] = title, ["buckets"] = buckets,
                ["incidents"] = incidents.Select(x => new
                {
                    kind = x.Kind, title = x.Title, start = x.Start, end = x.End, ongoing = x.End is null, durationSeconds = (int)((x.End ?? now) - x.Start).TotalSeconds,
                    countedSeconds = counted[x], details = x.Details,
                    alerts = data.Alerts.Where(al => mine(al) && now.AddMinutes(-al.Ago) is var at && at >= x.Start && at <= (x.End ?? now)).Select(al => Rule(al.RuleId).Name).ToList()
                }),
                ["downSince"] = status == "down" ? spans.Where(x => x.End is null && Weight(x.Kind) == 2).Min(x => (DateTime?)x.Start) : null,
                ["trackedSince"] = since, ["uptimePercent"] = UptimePercent(total),
                ["downSeconds"] = (int)total[2], ["unreachableSeconds"] = (int)total[1], ["maintenanceSeconds"] = (int)total[3],
                ["outageCount"] = incidents.Count(x => Weight(x.Kind) is 1 or 2 && counted[x] > 0)
            };
        }

        if (sites)
            return Results.Ok(new
            {
                range, from, to = now, bucketSeconds = r.Bucket,
                sites = data.Sites.Where(s => who.Sees(CustomerOf(s))).Select(s =>
                {
                    var row = Row(CustomerOf(s), now.AddDays(-s.FirstSeenDays), s.IsEnabled ? Spans(s.Outages, now) : [], a => a.SiteId == s.Id);
                    (row["siteId"], row["name"], row["url"], row["isEnabled"]) = (s.Id, s.Name, s.Url, s.IsEnabled);
                    return row;
                })
            });
        return Results.Ok(new
        {
            range, from, to = now, bucketSeconds = r.Bucket, offlineAfterMinutes = data.OfflineAfterMinutes,
            servers = data.Servers.Where(s => who.Sees(s.CustomerId)).Select(s =>
            {
                var row = Row(s.CustomerId, now.AddDays(-s.FirstSeenDays), ServerSpans(s, now), a => a.ServerId == s.Id && a.SiteId is null);
                (row["serverId"], row["machineName"], row["alias"]) = (s.Id, s.MachineName, s.Alias);
                return row;
            })
        });
    }
}

sealed record Caller(HashSet<int> Customers, bool ReadOnly, string? Token, string Name)
{
    public bool Sees(int customerId) => Customers.Contains(customerId);
}

record SignIn(string? Username, string? Password, string? DeviceName);
record Ack(string? Note, string? By, DateTime? At = null);
record Span(string Kind, string Title, DateTime Start, DateTime? End, int? Code, string Details);
record Result(DateTime CheckedAt, bool Success, int? StatusCode, double? ResponseMs, string? Message);
record MetricSample(long Id, int ServerId, DateTime Timestamp, double CpuPercent, long MemoryUsed, long MemoryTotal, double MemoryPercent,
    double CpuPercentPeak, double MemoryPercentPeak, List<DiskUse> DiskMetrics, List<NicUse> NetworkMetrics);
record DiskUse(string DriveName, long UsedBytes, long TotalBytes, double UsagePercent, double? ReadLatencyMs, double? WriteLatencyMs, double? ReadLatencyMsPeak,
    double? WriteLatencyMsPeak, double? QueueLength, double? ReadBytesPerSecond, double? WriteBytesPerSecond, double? BusyPercent);
record NicUse(string AdapterName, double BytesReceivedPerSecond, double BytesSentPerSecond, double BytesReceivedPerSecondPeak, double BytesSentPerSecondPeak,
    long? LinkSpeedBitsPerSecond, long? Errors, long? Discards);
record AlertOut(long Id, int RuleId, string RuleName, string CustomerName, string Severity, string MetricType, int ServerId, string MachineName, string? ServerAlias,
    int? SiteId, string? SiteName, string? Target, string Status, string Message, double? CurrentValue, DateTime TriggeredAt, DateTime? ResolvedAt,
    DateTime? AcknowledgedAt, string? AcknowledgedBy, string? AckNote);

// The data file (hub-data.json): what the stand-in serves.
record HubData(int OfflineAfterMinutes, int TokenDays, int SampleMinutes, int CheckHistoryMinutes, List<Customer> Customers, List<User> Users,
    List<Server> Servers, List<Check> Sites, List<Check> Endpoints, List<Rule> AlertRules, List<Alert> Alerts, List<string>? FailingPaths = null);
record Customer(int Id, string Name, List<ApiKey> Keys);
record ApiKey(string Key, bool ReadOnly);
record User(string Username, string Password, string DisplayName, bool IsAdmin, List<int> Customers);
record Server(int Id, int CustomerId, string MachineName, string? Alias, string? Description, string? Notes, string? Address, List<string>? Tags,
    string? OsName, string? OsVersion, string? OsBuild, string? AgentVersion, string? CpuModel, int? LogicalProcessors, double FirstSeenDays, double BootedHours,
    double? RebootPendingHours, int LastSeenMinutesAgo, string? ShutdownNotice, double Cpu, double CpuSwing, double MemoryGb, double Memory,
    List<Disk>? Disks, List<Nic>? Nics, List<Proc>? Processes, List<Evt>? Events, List<Cert>? Certificates, List<Chk>? Checks, List<Svc>? Services,
    List<Upd>? Updates, List<Outage>? Outages);
record Disk(string Name, double TotalGb, double UsedGb, double GrowthGbPerDay, double? LatencyMs);
record Nic(string Name, double LinkMbps, double RxMbps, double TxMbps, long Errors);
record Proc(int Pid, string Name, double Cpu, double Mb);
record Evt(double Ago, string Level, string Source, int EventId, string Message);
record Cert(string Thumbprint, string Store, string Subject, int Days, List<string>? Bindings);
record Chk(string Name, string Status, string? Message);
record Svc(string Name, string? Display, string Status, string? StartType, bool? Configured, double ChangedAgo);
record Upd(string Kb, string Title, string Severity, double Days);
record Outage(string Kind, string Title, double Ago, double? Minutes, int? Code, string? Details);
record Check(int Id, int CustomerId, int? ServerId, string Name, string Url, double Ms, double FirstSeenDays, List<Outage>? Outages, bool IsEnabled = true);
record Rule(int Id, int CustomerId, string Name, int? ServerId, string MetricType, double Threshold, string? Target, int DurationMinutes, string? Aggregation,
    string Severity, string? Tag, bool IsEnabled = true);
record Alert(long Id, int RuleId, int? ServerId, int? SiteId, string? Target, string Status, string Message, double? Value, double Ago, double? ResolvedAgo);
