/*
 * Runs a device-bound VPN client. Access keeps an ECDSA key and a server session in a per-user
 * DPAPI-protected file, signs every API request with that key, falls back between two API origins,
 * and refreshes tokens when fetching the profile catalog or logging out. Tunnel checks one
 * profile, rebuilds it into a fixed tunnel configuration, and pipes it to a bundled executable
 * tied to a Windows job object. It then confirms the tunnel by polling for the adapter and the
 * public exit address. Location wraps one profile for display. Catalog and Logout need an active
 * session, which only Activate creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Almerio {
internal sealed class Access : IDisposable {
    /// <summary>
    /// Exactly two entries are expected: Call reaches the alternative with 1 - origin.
    /// </summary>
    private static readonly string[] Origins = {
        "https://api.control-service.example",
        "https://backup.control-service.example"
    };
    /// <summary>
    /// MaxJsonLength also caps the raw byte count CallAt accepts from a response body.
    /// </summary>
    internal static readonly JavaScriptSerializer Codec = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    private readonly string vault;
    private readonly ECDsaCng key;
    private readonly byte[] keyBlob;
    /// <summary>
    /// Null means not activated. When set, the code reads access_token, refresh_token and
    /// access_expires from it.
    /// </summary>
    private Dictionary<string, object> session;
    /// <summary>
    /// Index into Origins of the last origin that answered successfully; starts at 0.
    /// </summary>
    private int preferredOrigin;

    static Access() {
        // Process-wide setting, so it also applies to the ExitIp request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    internal bool Active { get { return session != null; } }
    internal static long Now {
        // Whole Unix seconds; the fraction is truncated by the cast.
        get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
    }

    /// <summary>
    /// Loads the key and session from the vault if it exists, otherwise creates a fresh key. A
    /// fresh key reaches disk only through Save, so if activation fails, the next run generates a
    /// different key.
    /// </summary>
    internal Access(string directory) {
        Directory.CreateDirectory(directory);
        vault = Path.Combine(directory, "device.dat");
        if (File.Exists(vault)) {
            Dictionary<string, object> data = Codec.Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(vault), null, DataProtectionScope.CurrentUser)));
            keyBlob = Convert.FromBase64String((string)data["key"]);
            using (CngKey imported = CngKey.Import(keyBlob, CngKeyBlobFormat.EccPrivateBlob)) {
                key = new ECDsaCng(imported);
            }
            // A stored null session (after Clear) comes back as null, so Active stays false while
            // the key is kept.
            session = data["session"] as Dictionary<string, object>;
        } else {
            key = new ECDsaCng(256);
            keyBlob = key.Key.Export(CngKeyBlobFormat.EccPrivateBlob);
        }
    }

    /// <summary>
    /// Writes to a side file and then swaps it in with Replace or Move, so an interrupted write
    /// leaves the previous vault intact. The plaintext JSON bytes are wiped afterwards even if the
    /// write throws.
    /// </summary>
    private void Save() {
        Dictionary<string, object> data = new Dictionary<string, object> { { "key", Convert.ToBase64String(keyBlob) }, { "session", session } };
        byte[] bytes = Encoding.UTF8.GetBytes(Codec.Serialize(data));
        try {
            File.WriteAllBytes(vault + ".new", ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            if (File.Exists(vault)) {
                File.Replace(vault + ".new", vault, null);
            } else {
                File.Move(vault + ".new", vault);
            }
        } finally {
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Appends the exported public blob, minus its first 8 bytes, to the fixed prefix. The Base64
    /// result is sent as public_key during activation.
    /// </summary>
    internal string PublicKey() {
        byte[] spki = {
            0x30,0x59,0x30,0x13,0x06,0x07,0x2a,0x86,0x48,0xce,0x3d,0x02,0x01,0x06,0x08,0x2a,
            0x86,0x48,0xce,0x3d,0x03,0x01,0x07,0x03,0x42,0x00,0x04
        };
        byte[] point = key.Key.Export(CngKeyBlobFormat.EccPublicBlob).Skip(8).ToArray();
        return Convert.ToBase64String(spki.Concat(point).ToArray());
    }

    /// <summary>
    /// Builds one DER INTEGER from an unsigned big-endian value. Leading zeros are stripped, and a
    /// single 0 is prepended when the value is empty or its top bit is set, so it stays
    /// non-negative. Example: 00 9A 01 becomes 9A 01, then 00 9A 01, emitted as 02 03 00 9A 01.
    /// </summary>
    private static byte[] DerInt(IEnumerable<byte> raw) {
        byte[] value = raw.SkipWhile(b => b == 0).ToArray();
        if (value.Length == 0 || (value[0] & 0x80) != 0) {
            value = new byte[] { 0 }.Concat(value).ToArray();
        }
        return new byte[] { 0x02, (byte)value.Length }.Concat(value).ToArray();
    }

    /// <summary>
    /// Signs the newline-joined method, path, timestamp, nonce and lowercase hex SHA-256 of the
    /// body. A GET signs the hash of an empty body. SignHash yields r followed by s, 32 bytes each;
    /// these are re-encoded as a DER SEQUENCE.
    /// </summary>
    internal string Signature(string method, string path, string stamp, string nonce, byte[] body) {
        string digest;
        using (SHA256 sha = SHA256.Create()) {
            digest = BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
        }
        string message = String.Join("\n", new[] { method, path, stamp, nonce, digest });
        byte[] signature;
        using (SHA256 sha = SHA256.Create()) {
            signature = key.SignHash(sha.ComputeHash(Encoding.UTF8.GetBytes(message)));
        }
        // Worst case, both halves get a pad byte: 2 × (2 + 33) = 70 content bytes plus the 2-byte
        // header gives 72, so one length byte is always enough.
        byte[] der = DerInt(signature.Take(32)).Concat(DerInt(signature.Skip(32))).ToArray();
        return Convert.ToBase64String(new byte[] { 0x30, (byte)der.Length }.Concat(der).ToArray());
    }

    /// <summary>
    /// Redirects are not followed, so 3xx answers reach ResponseError. No proxy is used and each
    /// connection is closed after use.
    /// </summary>
    internal static HttpWebRequest Request(string url) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 8000;
        request.ReadWriteTimeout = 8000;
        request.KeepAlive = false;
        return request;
    }

    /// <summary>
    /// Retries once on the other origin, and only for OriginUnavailable. Every other error, and a
    /// second failure, propagates to the caller.
    /// </summary>
    private Dictionary<string, object> Call(string path, Dictionary<string, object> body, bool authenticated) {
        int origin = preferredOrigin;
        try {
            return CallAt(origin, path, body, authenticated);
        } catch (OriginUnavailable) {
            return CallAt(1 - origin, path, body, authenticated);
        }
    }

    private Dictionary<string, object> CallAt(int origin, string path, Dictionary<string, object> body, bool authenticated) {
        HttpWebRequest request = Request(Origins[origin] + path);
        request.Method = body == null ? "GET" : "POST";
        // The signature covers exactly these bytes, so the body must not be serialized again after
        // this point.
        byte[] payload = body == null ? new byte[0] : Encoding.UTF8.GetBytes(Codec.Serialize(body));
        string stamp = Now.ToString(CultureInfo.InvariantCulture);
        string nonce = Guid.NewGuid().ToString();
        request.Headers["X-Device-Time"] = stamp;
        request.Headers["X-Device-Nonce"] = nonce;
        request.Headers["X-Device-Signature"] = Signature(request.Method, path, stamp, nonce, payload);
        if (authenticated) {
            // Requires a non-null session; calling this on an inactive Access throws.
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + session["access_token"];
        }
        bool activationSent = false;
        try {
            if (body != null) {
                request.ContentType = "application/json";
                request.ContentLength = payload.Length;
                // With buffering off, ContentLength must be set before the stream is opened, which
                // the line above does.
                request.AllowWriteStreamBuffering = false;
                using (Stream stream = request.GetRequestStream()) {
                    // Marked once the activation request stream is open. After that, a failure may
                    // follow a server-side activation, so it must not be retried elsewhere.
                    activationSent = path == "/v1/activate";
                    stream.Write(payload, 0, payload.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                int status = (int)response.StatusCode;
                // Any status other than exactly 200, including other 2xx codes, is turned into an
                // exception.
                if (status != 200) {
                    throw ResponseError(path, response, activationSent);
                }
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream bytes = new MemoryStream()) {
                    byte[] chunk = new byte[4096];
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) != 0) {
                        // Stops reading as soon as the accumulated size would pass the serializer
                        // limit, instead of buffering an unbounded body.
                        if (bytes.Length + read > Codec.MaxJsonLength) {
                            throw new IOException("Ответ API слишком велик.");
                        }
                        bytes.Write(chunk, 0, read);
                    }
                    Dictionary<string, object> data =
                        Codec.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes.ToArray()));
                    // The preferred origin changes only after a response has been fully read and
                    // parsed.
                    preferredOrigin = origin;
                    return data;
                }
            }
        } catch (WebException error) {
            // When the server sent a status, the error is classified by that status rather than
            // treated as a network failure.
            using (HttpWebResponse response = error.Response as HttpWebResponse) {
                if (response != null) {
                    throw ResponseError(path, response, activationSent);
                }
                // These statuses mean the request never reached the server, so even an activation
                // can safely fall back to the other origin.
                bool undelivered = error.Status == WebExceptionStatus.NameResolutionFailure ||
                    error.Status == WebExceptionStatus.ConnectFailure ||
                    error.Status == WebExceptionStatus.SecureChannelFailure ||
                    error.Status == WebExceptionStatus.TrustFailure;
                // A timeout or dropped connection after the activation body was sent yields the
                // non-retryable message instead of OriginUnavailable.
                throw NetworkError(activationSent && !undelivered, error);
            }
        }
    }

    /// <summary>
    /// Returns a plain IOException for a possibly delivered activation, so Call does not try the
    /// second origin; otherwise returns OriginUnavailable, which triggers fallback.
    /// </summary>
    private static IOException NetworkError(bool activationSent, Exception cause = null) {
        if (activationSent) {
            return new IOException("Сервер не подтвердил активацию. Уточните статус устройства у администратора.", cause);
        }
        return new OriginUnavailable(cause);
    }

    private static IOException ResponseError(string path, HttpWebResponse response, bool activationSent) {
        int status = (int)response.StatusCode;
        // 3xx and 5xx are treated like an unreachable origin.
        if (status >= 500 || (status >= 300 && status < 400)) {
            return NetworkError(activationSent);
        }
        switch (status) {
        case 400: return new IOException("Проверьте код активации.");
        case 401:
            // Only a refresh rejected with the session-ended header becomes AccessDenied, which
            // makes Catalog clear the stored session.
            if (path == "/v1/refresh" && response.Headers["X-AlmeRio-Session-State"] == "ended") {
                return new AccessDenied();
            }
            // Any other 401 is RequestRejected, which Catalog and Logout answer with one refresh
            // and one retry.
            return new RequestRejected();
        case 403: return new IOException(
            "Сервер отклонил запрос. Проверьте доступ и лимит устройств у администратора.");
        case 429: return new IOException("Слишком много попыток. Повторите позже.");
        default: return new IOException("API вернул ошибку " + status + ".");
        }
    }

    /// <summary>
    /// Throws if a session already exists. The session is saved only after the server accepts the
    /// code.
    /// </summary>
    internal void Activate(string code) {
        if (Active) {
            throw new InvalidOperationException("Устройство уже активировано.");
        }
        session = Call("/v1/activate", new Dictionary<string, object> {
            {"code", code}, {"public_key", PublicKey()}, {"device_name", "Windows · " + Environment.MachineName}
        }, false);
        Save();
    }

    /// <summary>
    /// Replaces the whole session with the response, so the server must return all session fields
    /// again.
    /// </summary>
    private void Refresh() {
        session = Call("/v1/refresh", new Dictionary<string, object> { {"refresh_token", session["refresh_token"]} }, false);
        Save();
    }

    /// <summary>
    /// Refreshes ahead of time when the token expires within 30 seconds: expiry 1000 with Now 975
    /// gives 1000 &lt;= 1005, so it refreshes. A second RequestRejected after the retry propagates.
    /// AccessDenied from either step wipes the session and is rethrown.
    /// </summary>
    internal Dictionary<string, object> Catalog() {
        try {
            if (Convert.ToInt64(session["access_expires"]) <= Now + 30) {
                Refresh();
            }
            try {
                return Call("/v1/profiles", null, true);
            } catch (RequestRejected) {
                Refresh();
                return Call("/v1/profiles", null, true);
            }
        } catch (AccessDenied) {
            Clear();
            throw;
        }
    }

    /// <summary>
    /// Only AccessDenied is swallowed. Any other exception, such as both origins failing, skips
    /// Clear and leaves the session stored.
    /// </summary>
    internal void Logout() {
        try {
            if (Convert.ToInt64(session["access_expires"]) <= Now + 30) {
                Refresh();
            }
            try {
                Call("/v1/logout", new Dictionary<string, object>(), true);
            } catch (RequestRejected) {
                Refresh();
                Call("/v1/logout", new Dictionary<string, object>(), true);
            }
        } catch (AccessDenied) {
        }
        Clear();
    }

    /// <summary>
    /// Drops only the session; the device key stays in the vault for a later activation.
    /// </summary>
    private void Clear() {
        session = null;
        Save();
    }

    /// <summary>
    /// Wipes the in-memory private key blob; the vault file is left as is.
    /// </summary>
    public void Dispose() {
        key.Dispose();
        Array.Clear(keyBlob, 0, keyBlob.Length);
    }

    /// <summary>
    /// The only exception type that makes Call switch origin.
    /// </summary>
    private sealed class OriginUnavailable : IOException {
        internal OriginUnavailable(Exception cause) : base("Сервер управления AlmeRio временно недоступен.", cause) { }
    }

    private sealed class RequestRejected : IOException {
        internal RequestRejected() : base("Сервер не подтвердил запрос устройства. Проверьте дату и время в Windows.") { }
    }
}

internal sealed class AccessDenied : IOException {
    internal AccessDenied() : base("Доступ отклонён. Проверьте код, срок доступа и лимит устройств.") { }
}

internal sealed class Tunnel : IDisposable {
    private Process process;
    private IntPtr job;

    [DllImport("kernel32.dll")] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr job, int type, byte[] data, uint size);
    [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    internal bool Running { get { return process != null && !process.HasExited; } }

    /// <summary>
    /// Validates the single vless outbound and copies only the checked fields into a fixed
    /// template, so other profile settings are ignored. Single throws unless exactly one vless
    /// outbound exists. The server must be an IP literal. Insecure TLS is accepted only when absent
    /// or false. short_id needs 1–8 hex pairs: "0123abcd" passes, "abc" fails. Missing keys or
    /// wrong types throw cast or key errors rather than this IOException.
    /// </summary>
    internal static Dictionary<string, object> Config(Dictionary<string, object> profile) {
        Dictionary<string, object> config = (Dictionary<string, object>)profile["config"];
        Dictionary<string, object> vless = ((IEnumerable)config["outbounds"]).Cast<Dictionary<string, object>>().Single(x => (string)x["type"] == "vless");
        Dictionary<string, object> tls = (Dictionary<string, object>)vless["tls"];
        Dictionary<string, object> reality = (Dictionary<string, object>)tls["reality"];
        string server = (string)vless["server"];
        int port = Convert.ToInt32(vless["server_port"]);
        Guid user;
        IPAddress ip;
        if (!IPAddress.TryParse(server, out ip) || port < 1 || port > 65535 || !Guid.TryParseExact((string)vless["uuid"], "D", out user) ||
            !Object.Equals(vless["flow"], "xtls-rprx-vision") || !Object.Equals(tls["enabled"], true) ||
            tls.ContainsKey("insecure") && !Object.Equals(tls["insecure"], false) || !Object.Equals(reality["enabled"], true) ||
            !Regex.IsMatch((string)reality["public_key"], "\\A[A-Za-z0-9_-]{43}\\z") ||
            !Regex.IsMatch((string)reality["short_id"], "\\A(?:[a-fA-F0-9]{2}){1,8}\\z") ||
            Uri.CheckHostName((string)tls["server_name"]) != UriHostNameType.Dns) {
            throw new IOException("Профиль сервера имеет неподдерживаемый формат.");
        }
        // The DNS server detours through the vpn outbound, so lookups also go through the tunnel.
        // The interface name must match the one Confirm looks for.
        Dictionary<string, object> data = Access.Codec.Deserialize<Dictionary<string, object>>(@"{
                ""log"":{""disabled"":true},
                ""dns"":{""servers"":[{""type"":""https"",""tag"":""remote"",""server"":""1.1.1.1"",
                    ""tls"":{""enabled"":true,""server_name"":""cloudflare-dns.com""},""detour"":""vpn""}],
                    ""final"":""remote"",""strategy"":""ipv4_only""},
                ""inbounds"":[{""type"":""tun"",""interface_name"":""AlmeRio VPN"",
                    ""address"":[""172.19.0.1/30"",""fdfe:dcba:9876::1/126""],""mtu"":1400,
                    ""auto_route"":true,""strict_route"":true}],
                ""route"":{""auto_detect_interface"":true,""final"":""vpn"",""rules"":[
                    {""action"":""sniff""},{""protocol"":""dns"",""action"":""hijack-dns""}]}
            }");
        data["outbounds"] = new[] {
            new Dictionary<string, object> {
                {"type","vless"}, {"tag","vpn"}, {"server",server}, {"server_port",port}, {"uuid",user.ToString()},
                {"flow","xtls-rprx-vision"},
                {"tls",new Dictionary<string, object> {
                    {"enabled",true}, {"server_name",tls["server_name"]},
                    {"utls",new Dictionary<string, object> { {"enabled",true}, {"fingerprint","chrome"} }},
                    {"reality",new Dictionary<string, object> {
                        {"enabled",true}, {"public_key",reality["public_key"]}, {"short_id",reality["short_id"]} }}
                }}
            }
        };
        return data;
    }

    /// <summary>
    /// Stops any previous tunnel first. The profile is validated before the executable check, so a
    /// bad profile is reported first. If anything after the job is created throws, Stop closes the
    /// job and kills the process.
    /// </summary>
    internal void Start(Dictionary<string, object> profile) {
        Stop();
        string json = Access.Codec.Serialize(Config(profile));
        string executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");
        if (!File.Exists(executable)) {
            throw new IOException("Распакуйте весь архив клиента в одну папку.");
        }
        job = CreateJobObject(IntPtr.Zero, null);
        try {
            byte[] limits = new byte[144];
            BitConverter.GetBytes(0x00002000u).CopyTo(limits, 16);
            if (job == IntPtr.Zero || !SetInformationJobObject(job, 9, limits, (uint)limits.Length)) {
                throw new IOException("Windows не смогла подготовить запуск туннеля.");
            }
            // The configuration is passed through standard input instead of a file. Output and
            // error are redirected so the child never writes to a console.
            process = Process.Start(new ProcessStartInfo(executable, "run -c stdin") {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
            });
            if (!AssignProcessToJobObject(job, process.Handle)) {
                throw new IOException("Windows не смогла привязать туннель к приложению.");
            }
            // Draining both redirected streams asynchronously keeps full pipe buffers from
            // blocking the child.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            byte[] data = Encoding.UTF8.GetBytes(json);
            process.StandardInput.BaseStream.Write(data, 0, data.Length);
            // Closing standard input marks the end of the configuration for the child.
            process.StandardInput.Close();
        } catch {
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Reads at most 64 characters and returns the normalized address, or null when the reply is
    /// not an IP address or the request fails. Exceptions other than WebException and IOException
    /// still propagate.
    /// </summary>
    internal static string ExitIp() {
        try {
            using (WebResponse response = Access.Request("https://api.ipify.org").GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                char[] value = new char[64];
                int read = reader.ReadBlock(value, 0, value.Length);
                string ip = new string(value, 0, read).Trim();
                IPAddress parsed;
                return IPAddress.TryParse(ip, out parsed) ? parsed.ToString() : null;
            }
        } catch (WebException) {
            return null;
        } catch (IOException) {
            return null;
        }
    }

    internal string Confirm(string before, string endpoint) {
        for (int i = 0; i < 4 && Running; i++) {
            Thread.Sleep(1200);
            if (NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
                    adapter.Name == "AlmeRio VPN" && adapter.OperationalStatus == OperationalStatus.Up)) {
                string value = ExitIp();
                if (Running && value != null && (value == endpoint || (before != null && value != before))) {
                    return value;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Safe to call repeatedly. The job handle is closed first; then the process gets one second to
    /// exit before being killed, followed by a three-second wait. InvalidOperationException from an
    /// unusable Process object is ignored, and the object is always disposed.
    /// </summary>
    internal void Stop() {
        if (job != IntPtr.Zero) {
            CloseHandle(job);
            job = IntPtr.Zero;
        }
        if (process != null) {
            try {
                if (!process.HasExited && !process.WaitForExit(1000)) {
                    process.Kill();
                    process.WaitForExit(3000);
                }
            } catch (InvalidOperationException) {
            } finally {
                process.Dispose();
                process = null;
            }
        }
    }

    public void Dispose() { Stop(); }
}

internal sealed class Location {
    internal readonly Dictionary<string, object> Profile;
    internal Location(Dictionary<string, object> profile) { Profile = profile; }
    /// <summary>
    /// Null when the key is missing or its value is not a string.
    /// </summary>
    internal string Country { get { object value; return Profile.TryGetValue("country", out value) ? value as string : null; } }

    /// <summary>
    /// Joins the non-blank country name and city: "Germany" with an empty city gives "Germany".
    /// Both keys must exist and hold strings, otherwise this throws.
    /// </summary>
    public override string ToString() {
        return String.Join(" · ", new[] {(string)Profile["country_name"], (string)Profile["city"]}
            .Where(value => !String.IsNullOrWhiteSpace(value)));
    }
}

}
