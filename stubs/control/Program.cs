// Stand-in for the AlmeRio control API (https://api.control-service.example, backup https://backup.control-service.example)
// and for the exit-IP service https://api.ipify.org, which can't be reached from here. Activation codes and profiles
// come from data.json beside it; sessions live in memory, so a restart ends them all. Requests must carry the device
// signature that Access makes. Settings: --urls (default: the three loopback addresses that stubs/setup puts into
// /etc/hosts, port 443) and --AccessSeconds (access-token lifetime, default 900). It serves the certificate that
// stubs/setup makes in stubs/control/cert.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
string certificates = Path.Combine(AppContext.BaseDirectory, "..", "cert");
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "https://127.0.0.2:443;https://127.0.0.3:443;https://127.0.0.4:443");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
    https.ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(certificates, "server.pem"), Path.Combine(certificates, "server.key"))));
long lifetime = long.Parse(builder.Configuration["AccessSeconds"] ?? "900");
var app = builder.Build();

JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var sessions = new List<Session>();
long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

// The device signs "method\npath\ntime\nnonce\nsha256(body) in hex" with its P-256 key; the signature is DER.
bool Signed(HttpRequest request, byte[] body, string publicKey) {
    try {
        string stamp = request.Headers["X-Device-Time"];
        if (Math.Abs(Now() - long.Parse(stamp)) > 300) return false;
        string message = string.Join("\n", request.Method, request.Path.Value, stamp, (string)request.Headers["X-Device-Nonce"],
            Convert.ToHexStringLower(SHA256.HashData(body)));
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        return key.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(request.Headers["X-Device-Signature"]),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    } catch (Exception error) when (error is FormatException || error is CryptographicException || error is ArgumentException) {
        return false;
    }
}

async Task<(byte[], JsonNode)> Body(HttpRequest request) {
    using var stream = new MemoryStream();
    await request.Body.CopyToAsync(stream);
    byte[] bytes = stream.ToArray();
    try {
        return (bytes, JsonNode.Parse(bytes));
    } catch (System.Text.Json.JsonException) {
        return (bytes, null);
    }
}

IResult Tokens(Session session) {
    session.Access = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    session.Refresh = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    session.Expires = Now() + lifetime;
    return Results.Json(new { access_token = session.Access, refresh_token = session.Refresh, access_expires = session.Expires });
}

// The session of a valid, unexpired Bearer token whose request is signed with the session's device key.
Session Authorized(HttpRequest request, byte[] body) {
    string bearer = ((string)request.Headers.Authorization ?? "").Replace("Bearer ", "");
    lock (sessions) {
        Session session = sessions.FirstOrDefault(x => !x.Ended && x.Access == bearer && x.Expires >= Now());
        return session != null && Signed(request, body, session.PublicKey) ? session : null;
    }
}

app.MapPost("/v1/activate", async (HttpRequest request) => {
    var (bytes, body) = await Body(request);
    string code = (string)body?["code"], publicKey = (string)body?["public_key"];
    if (code == null || data["codes"][code] == null || publicKey == null) return Results.BadRequest(new { });
    if (!Signed(request, bytes, publicKey)) return Results.Unauthorized();
    var session = new Session { Code = code, PublicKey = publicKey };
    lock (sessions) {
        sessions.Add(session);
        return Tokens(session);
    }
});

app.MapPost("/v1/refresh", async (HttpRequest request, HttpResponse response) => {
    var (bytes, body) = await Body(request);
    lock (sessions) {
        Session session = sessions.FirstOrDefault(x => x.Refresh == (string)body?["refresh_token"]);
        if (session == null || session.Ended) {
            response.Headers["X-AlmeRio-Session-State"] = "ended";
            return Results.Unauthorized();
        }
        return Signed(request, bytes, session.PublicKey) ? Tokens(session) : Results.Unauthorized();
    }
});

app.MapGet("/v1/profiles", (HttpRequest request) => {
    Session session = Authorized(request, new byte[0]);
    if (session == null) return Results.Unauthorized();
    JsonNode grant = data["codes"][session.Code];
    var profiles = grant["profiles"].AsArray().Select(id => data["profiles"].AsArray().First(x => (string)x["id"] == (string)id).DeepClone());
    return Results.Json(new { profiles, pending = (bool)grant["pending"] });
});

app.MapPost("/v1/logout", async (HttpRequest request) => {
    var (bytes, _) = await Body(request);
    Session session = Authorized(request, bytes);
    if (session == null) return Results.Unauthorized();
    session.Ended = true;
    return Results.Json(new { });
});

app.MapGet("/", (HttpContext context) => context.Connection.RemoteIpAddress.MapToIPv4().ToString()).RequireHost("api.ipify.org");

app.Run();

class Session {
    public string Code, PublicKey, Access, Refresh;
    public long Expires;
    public bool Ended;
}
