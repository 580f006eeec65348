// Stand-in for the RENDAREN server, which is not in this code (the real one commands other machines).
// An HTTP listener on 127.0.0.1 speaking RENDAREN.Server.Protocol's protocol: it checks the join token and the agents'
// request signatures, records enrolments, reports and task outcomes under its data directory, and
// hands out the tasks it finds in <data>/tasks/*.json (AgentTask JSON) to every agent that has not
// returned an outcome for them. Every agent gets the policy in <data>/policy.json (AgentPolicy JSON) as the
// operator wrote it; without that file it asks for no active discovery, so agents stay off the LAN.
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Server.StandIn;

public sealed class StandInServer : IDisposable
{
    sealed record Agent(string AgentId, string PublicKey, HostFacts Host, DateTimeOffset EnrolledAt);

    AgentPolicy Policy => Read<AgentPolicy>(PolicyFile) ?? new(IntervalSeconds: 900, ActiveDiscovery: false);
    readonly HttpListener listener = new();
    readonly string data;
    readonly byte[] token;
    readonly Dictionary<string, DateTimeOffset> nonces = [];

    public StandInServer(string dataDirectory, int port, string token)
    {
        data = Path.GetFullPath(dataDirectory);
        this.token = Encoding.UTF8.GetBytes(token);
        Url = $"http://127.0.0.1:{port}";
        JoinCode = Protocol.JoinCode.Encode(Url, "", token);
        listener.Prefixes.Add(Url + "/");
    }

    public string Url { get; }
    public string JoinCode { get; }
    public string TaskDirectory => Path.Combine(data, "tasks");
    public string PolicyFile => Path.Combine(data, "policy.json");
    public string ReportDirectory(string agentId) => Path.Combine(data, "reports", agentId);
    public string OutcomeDirectory(string agentId) => Path.Combine(data, "outcomes", agentId);

    public void Start()
    {
        Directory.CreateDirectory(TaskDirectory);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                try { Answer(context, Handle(context.Request)); }
                catch (Exception ex) when (ex is IOException or HttpListenerException) { }
            }
        });
    }

    (int Status, object Body) Handle(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST") return Problem(405, "method", "POST only.");
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        var body = buffer.ToArray();
        var path = request.Url!.AbsolutePath;
        try
        {
            if (path == "/api/v1/enroll") return Enroll(JsonSerializer.Deserialize<EnrollRequest>(body, Ingest.Json)!);
            if (path is not ("/api/v1/reports" or "/api/v1/tasks")) return Problem(404, "not-found", "No such endpoint.");

            var signature = RequestSignature.Parse(request.Headers["Authorization"]);
            var agent = signature is null ? null : Read<Agent>(Path.Combine(data, "agents", Safe(signature.AgentId) + ".json"));
            if (signature is null || agent is null) return Problem(401, "unknown-agent", "The request is not signed by an enrolled agent.");
            using var key = BouncyECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(agent.PublicKey), out _);
            if (!signature.Verify(key, "POST", path, body, DateTimeOffset.UtcNow)) return Problem(401, "bad-signature", "The signature does not match.");
            lock (nonces)
            {
                foreach (var old in nonces.Where(n => n.Value < DateTimeOffset.UtcNow - RequestSignature.MaxSkew).ToList()) nonces.Remove(old.Key);
                if (nonces.ContainsKey(agent.AgentId + signature.Nonce)) return Problem(401, "replayed", "This request was seen before.");
                nonces[agent.AgentId + signature.Nonce] = signature.Time;
            }
            return path == "/api/v1/reports" ? Report(agent, body, request.Headers["Content-Encoding"] == "gzip") : Tasks(agent, body);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or InvalidDataException or NullReferenceException)
        {
            return Problem(400, "malformed", ex.Message);
        }
    }

    (int, object) Enroll(EnrollRequest request)
    {
        if (request.Protocol != Ingest.Version) return Problem(400, "unsupported-version", "Protocol version " + Ingest.Version + " only.");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Token ?? ""), token))
            return Problem(403, "invalid-token", "The join code's token is not valid.");
        using (var key = BouncyECDsa.Create()) key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
        var agent = new Agent(Guid.NewGuid().ToString("N"), request.PublicKey, request.Host, DateTimeOffset.UtcNow);
        Write(Path.Combine(data, "agents", agent.AgentId + ".json"), agent);
        Console.WriteLine($"Enrolled {request.Host.Hostname} ({request.Host.OsName}) as {agent.AgentId}.");
        return (200, new EnrollResponse(agent.AgentId, Policy));
    }

    (int, object) Report(Agent agent, byte[] body, bool gzip)
    {
        using var input = gzip ? (Stream)new GZipStream(new MemoryStream(body), CompressionMode.Decompress) : new MemoryStream(body);
        var report = JsonSerializer.Deserialize<Report>(input, Ingest.Json) ?? throw new InvalidDataException("No report.");
        var file = Path.Combine(ReportDirectory(agent.AgentId), Safe(report.ReportId) + ".json");
        var duplicate = File.Exists(file);
        if (!duplicate) Write(file, report);
        Console.WriteLine($"Report {report.ReportId} from {agent.AgentId}: {report.Capabilities.Count} capabilities, {report.Findings.Count} findings{(duplicate ? " (again)" : "")}.");
        return (200, new ReportAccepted(report.ReportId, duplicate, Policy));
    }

    (int, object) Tasks(Agent agent, byte[] body)
    {
        var poll = JsonSerializer.Deserialize<TaskPoll>(body, Ingest.Json) ?? throw new InvalidDataException("No poll.");
        foreach (var outcome in poll.Outcomes)
        {
            Write(Path.Combine(OutcomeDirectory(agent.AgentId), Safe(outcome.Id) + ".json"), outcome);
            Console.WriteLine($"Task {outcome.Id} on {agent.AgentId}: {outcome.State}.");
        }
        var open = Directory.GetFiles(TaskDirectory, "*.json").Select(Read<AgentTask>).OfType<AgentTask>()
            .Where(t => !File.Exists(Path.Combine(OutcomeDirectory(agent.AgentId), Safe(t.Id) + ".json"))).ToArray();
        return (200, new TaskBatch(open, 60));
    }

    static (int, object) Problem(int status, string code, string message) => (status, new ProblemResponse(code, message));

    static string Safe(string id) => string.Concat(id.Where(char.IsLetterOrDigit));

    static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Ingest.Json) : null;

    static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Ingest.Json));
    }

    static void Answer(HttpListenerContext context, (int Status, object Body) answer)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer.Body, answer.Body.GetType(), Ingest.Json);
        context.Response.StatusCode = answer.Status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose() => listener.Close();
}
