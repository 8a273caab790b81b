using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace VallaVo.Manager;

/// <summary>
/// The Studio-Control command path: sending a whitelisted command, or a Claude task, to
/// an agent through the hub (<c>/api/agent/&lt;id&gt;/command</c> and <c>/api/agent/&lt;id&gt;/claude</c>).
///
/// <para>
/// The answer to a send is <b>2xx or an error</b>, no matter what the agent then does: the command
/// is queued at the agent's next 5 s report, so a 200 means "queued", never "done". The work's
/// outcome is the machine's <b>next</b> report carrying a result. The desk therefore never claims
/// "sent" from the answer alone, and its ✓/✗ comes from diffing the agent's result ring against
/// what it already showed.
/// </para>
/// </summary>
public static class HubDispatch
{
    public const string TokenFileName = "studio-control-hub.dpapi";
    public const string DefaultSecretsDir = @"C:\AirSuite\secrets";
    public const string DefaultStateUrl = "http://127.0.0.1:8104/api/state";
    public const int MaxPrompt = 100_000;

    // ---------- where things live ----------

    public static string StateUrl(SuiteConfig cfg)
    {
        // The Studio-Control hub URL wins over the plant one, and the built-in loopback address is
        // used only when both are blank. A whitespace-only value counts as unset, and the chosen
        // value is trimmed.
        if (!string.IsNullOrWhiteSpace(cfg.StudioControl?.HubUrl)) return cfg.StudioControl!.HubUrl!.Trim();
        if (!string.IsNullOrWhiteSpace(cfg.Plant?.HubUrl)) return cfg.Plant!.HubUrl!.Trim();
        return DefaultStateUrl;
    }

    /// <summary>
    /// The hub's origin - no userinfo, query or fragment - or null with the reason.
    /// The agentToken travels in a header, so the request must land where the URL says.
    /// </summary>
    public static Uri? HubOrigin(string? stateUrl, out string? why)
    {
        why = null;
        if (!Uri.TryCreate(stateUrl, UriKind.Absolute, out var u))
        {
            why = "the hub address is not a URL";
            return null;
        }

        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
        {
            why = "the hub address is not http(s)";
            return null;
        }

        // A URL carrying user:password is refused outright rather than stripped, so no credential
        // from config rides along with the token header.
        if (u.UserInfo.Length > 0)
        {
            why = "the hub address carries credentials";
            return null;
        }

        if (u.Query.Length > 0 || u.Fragment.Length > 0)
        {
            why = "the hub address carries a query or fragment";
            return null;
        }

        return new Uri(u.GetLeftPart(UriPartial.Authority) + "/");
    }

    /// <summary>Sandbox hubs only - loopback on ports 8190-8199 - never the live stack.</summary>
    public static bool IsSandboxHub(Uri origin)
        => origin.IsLoopback && origin.Port is >= 8190 and <= 8199;

    public static string TokenFile(SuiteConfig cfg)
    {
        var custom = cfg.StudioControl?.CredentialFile;
        // The order is: a configured file, then AIRSUITE_SECRETS_DIR, then the default folder. A
        // relative path is resolved against the current directory.
        if (!string.IsNullOrWhiteSpace(custom)) return Path.GetFullPath(custom.Trim());
        var root = Environment.GetEnvironmentVariable("AIRSUITE_SECRETS_DIR");
        if (string.IsNullOrWhiteSpace(root)) root = DefaultSecretsDir;
        return Path.GetFullPath(Path.Combine(root, TokenFileName));
    }

    // ---------- the token: DPAPI, this Windows user ----------

    /// <summary>
    /// The stored token, or null with the reason. The file is the hex of
    /// <c>ProtectedData.Protect(utf16, CurrentUser)</c>, so it decrypts only as this Windows user
    /// on this machine - and the bytes are cleared after the copy leaves them as a string.
    /// </summary>
    /// <remarks>
    /// A malformed or cross-account file is an expected configuration state, but <c>File.Exists</c>
    /// snapshots before <c>File.ReadAllText</c> can race with a DPAPI write or removal. An operational
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/> is therefore a structured
    /// miss rather than a crash.
    /// </remarks>
    public static string? ReadToken(string file, out string? error)
    {
        error = null;
        byte[]? plain = null;
        try
        {
            if (!File.Exists(file))
            {
                error = "no dispatch token is stored (" + file + " does not exist) — tools\\hub-key.ps1 -Action Store";
                return null;
            }

            var text = File.ReadAllText(file).Trim();
            // Each check guards the next step. An odd length or a non-hex character would make
            // Convert.FromHexString throw, and the 65536-character cap bounds the ciphertext at 32
            // KiB.
            if (text.Length == 0 || text.Length % 2 != 0 || text.Length > 65536 || !IsHex(text))
            {
                error = file + " is not a stored token (not a DPAPI blob written by hub-key.ps1)";
                return null;
            }

            var cipher = Convert.FromHexString(text);
            try
            {
                // The entropy must stay null, matching ProtectForFile, or no stored file decrypts.
                plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                error = file + " could not be decrypted by this Windows user (DPAPI is per user and per machine)"
                    + " — store it again as this user";
                return null;
            }

            // Encoding.Unicode (UTF-16LE) must match the encoding in ProtectForFile. A token is
            // 1-4096 characters with no whitespace anywhere.
            var token = Encoding.Unicode.GetString(plain);
            if (token.Length == 0 || token.Length > 4096 || token.Any(char.IsWhiteSpace))
            {
                error = file + " decrypts to something that is not a token";
                return null;
            }

            return token;
        }
        catch (Exception e)
        {
            // Only the exception type name is reported, so a message quoting file contents never
            // reaches the panel.
            error = file + ": " + e.GetType().Name;
            return null;
        }
        finally
        {
            // This runs on every exit after decryption, including the rejected-token paths. It
            // clears only the byte array; the returned string is untouched.
            if (plain is not null) Array.Clear(plain);
        }
    }

    /// <summary>One plain-language line for the panel, and whether the token is readable.</summary>
    public static string TokenStatus(string file, out bool ready)
    {
        var token = ReadToken(file, out var why);
        ready = token is not null;
        return ready ? "dispatch token stored (DPAPI, this Windows user) at " + file : why ?? "no token";
    }

    /// <summary>What <c>hub-key.ps1 -Action Store</c> writes: the token as DPAPI-protected hex.</summary>
    public static string ProtectForFile(string token)
        => Convert.ToHexString(ProtectedData.Protect(Encoding.Unicode.GetBytes(token), null,
            DataProtectionScope.CurrentUser)).ToLowerInvariant();

    static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            // Uri.IsHexDigit accepts both letter cases. An empty string passes here, but the
            // caller rejects it first.
            if (!Uri.IsHexDigit(c)) return false;
        }

        return true;
    }

    // ---------- the hub's answer to a send ----------

    public static HttpClient NewClient() => new(NewHandler()) { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// A connection must open within 3 s, inside the 8 s overall limit NewClient sets.
    /// </summary>
    public static SocketsHttpHandler NewHandler() => new()
    {
        AllowAutoRedirect = false, // a redirect elsewhere would carry the token with the request
        UseProxy = false,          // never aim the agentToken at a machine-wide proxy (HTTPS_PROXY / WinHTTP)
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(3)
    };

    /// <exception cref="ArgumentException">The posted <paramref name="token"/> is not a valid HTTP header value.</exception>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The request is returned to the caller for the send to dispose.")]
    public static HttpRequestMessage BuildRequest(Uri origin, string token, DispatchRequest r)
    {
        // The agent id is escaped so a '/', '?' or '#' in it cannot change the route.
        var route = $"api/agent/{Uri.EscapeDataString(r.AgentId)}/" + (r.Kind == DispatchKind.Claude ? "claude" : "command");
        // An unforced command body has no force key at all, rather than force:false. A null prompt
        // is sent as an empty string.
        var json = r.Kind == DispatchKind.Claude
            ? JsonSerializer.Serialize(new { prompt = r.Prompt ?? "" })
            : r.Force
                ? JsonSerializer.Serialize(new { cmd = r.Cmd, force = true })
                : JsonSerializer.Serialize(new { cmd = r.Cmd });
        var req = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, route))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        req.Headers.TryAddWithoutValidation("x-hub-token", token);
        return req;
    }

    public static async Task<HubAnswer> SendAsync(HttpMessageInvoker http, Uri origin, string token,
        DispatchRequest r, Func<DateTime> clock)
    {
        try
        {
            using var msg = BuildRequest(origin, token, r);
            // No cancellation token is passed, so only the client's own timeout ends a hung send.
            using var res = await http.SendAsync(msg, CancellationToken.None).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The 4000-character cap can cut a JSON body. The cut body then fails to parse and is
            // judged on its status alone.
            if (body.Length > 4000) body = body[..4000];
            // clock() is read after the answer arrives, so At is the answer's time, not the
            // send's.
            return Interpret(r.Kind, (int)res.StatusCode, Scrub(body, token), r.Force, clock());
        }
        catch (Exception e)
        {
            // No answer is its own verdict: the send may have landed before the break, and the
            // result finder still looks.
            return new HubAnswer
            {
                Verdict = HubVerdict.NoAnswer, At = clock(),
                Message = Scrub("no answer from the hub (" + e.GetBaseException().Message + ") "
                    + "— whether it queued is unknown; the machine's results will say", token)
            };
        }
    }

    /// <summary>Masks the token wherever an answer or an error message echoes it.</summary>
    public static string Scrub(string s, string token)
    {
        // An empty token returns the text unchanged, because string.Replace throws on an empty
        // oldValue.
        if (token.Length <= 0 || !s.Contains(token, StringComparison.Ordinal)) return s;
        return s.Replace(token, "[token]", StringComparison.Ordinal);
    }

    /// <summary>
    /// The hub's answer to one send, read the way the operator must read it: a 200 means queued,
    /// never done; a body that is not a JSON object is judged on its status alone.
    /// </summary>
    public static HubAnswer Interpret(DispatchKind kind, int status, string body, bool forced, DateTime at)
    {
        JsonElement j = default;
        var parsed = false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The root is cloned because the JsonDocument is disposed when this block ends. Only
            // an object root counts; an array or a bare string is judged on status alone.
            j = doc.RootElement.Clone();
            parsed = j.ValueKind == JsonValueKind.Object;
        }
        catch
        {
            // not JSON: judged on the status alone
        }

        string S(string name) => parsed ? J.Str(j, name) : "";
        // ok must be JSON true. A 200 without ok:true falls through to Unexpected.
        var ok = parsed && J.Bool(j, "ok") is true;

        if (kind == DispatchKind.Command)
        {
            if (status == 200 && ok)
                return new HubAnswer
                {
                    Verdict = HubVerdict.Queued, Status = status, Body = body, At = at,
                    Audit = "command-queued" + (forced ? " (forced: true)" : ""),
                    Message = "queued by the hub — the agent runs it at its next report (about 5 s)"
                };
            // A 409 counts as guarded only with error "guarded". Any other 409 is Unexpected, so
            // it never opens the force offer.
            if (status == 409 && S("error") == "guarded")
                return new HubAnswer
                {
                    Verdict = HubVerdict.Guarded, Status = status, Body = body, At = at,
                    Audit = "command-blocked", Guard = S("guard"),
                    Message = S("message").Length > 0 ? S("message") : "guarded"
                };
            if (status == 401)
                return new HubAnswer
                {
                    Verdict = HubVerdict.Denied, Status = status, Body = body, At = at,
                    Audit = "command-denied",
                    Message = "the hub refused the token — the stored one does not match the hub's agentToken "
                        + "(tools\\hub-key.ps1 -Action Store again)"
                };
            if (status == 404)
                return new HubAnswer
                {
                    Verdict = HubVerdict.Rejected, Status = status, Body = body, At = at,
                    Audit = "command-rejected",
                    Message = S("error").Length > 0 ? S("error") : "agent not connected or missing cmd"
                };
        }
        else
        {
            if (status == 200 && ok)
                return new HubAnswer
                {
                    Verdict = HubVerdict.Queued, Status = status, Body = body, At = at,
                    Audit = "claude-queued", JobId = S("jobId"),
                    Message = "Claude task queued" + (S("jobId").Length > 0 ? " as job " + S("jobId") : "")
                };
            if (status == 401)
                return new HubAnswer
                {
                    Verdict = HubVerdict.Denied, Status = status, Body = body, At = at,
                    Audit = "claude-denied",
                    Message = "the hub refused the token — the stored one does not match the hub's agentToken"
                };
            // A 400 is recognised only for Claude tasks. A 400 to a command falls through to
            // Unexpected.
            if (status == 400)
                return new HubAnswer
                {
                    Verdict = HubVerdict.BadRequest, Status = status, Body = body, At = at,
                    Audit = "(none — the hub does not audit a 400)",
                    Message = S("error").Length > 0 ? S("error") : "agent not connected or missing prompt"
                };
        }

        // The 3xx wording holds for a handler built by NewHandler, which does not follow
        // redirects.
        return new HubAnswer
        {
            Verdict = HubVerdict.Unexpected, Status = status, Body = body, At = at,
            Audit = status is >= 300 and < 400 ? "(unknown — a redirect is not followed)" : "(unknown)",
            Message = status is >= 300 and < 400
                ? $"the hub answered {status} (a redirect) — not followed, so the token went nowhere else; nothing is known to be queued"
                : $"the hub answered {status} — not an answer this window knows; nothing is known to be queued"
        };
    }

    // ---------- the agent's result ----------

    /// <summary>
    /// The key the agent's result ring files this dispatch under: the command id, or
    /// <c>claude:&lt;jobId&gt;</c> for a Claude task.
    /// </summary>
    public static string ResultKey(DispatchRequest r, HubAnswer a)
        => r.Kind == DispatchKind.Claude ? "claude:" + a.JobId : r.Cmd;

    /// <summary>
    /// The result ring's <b>identities</b> now, taken at send time, so only a record that was not
    /// already there counts as this command's own.
    /// </summary>
    public static HashSet<string> ResultsBefore(HubStateDoc doc, string agentId)
        => new(doc?.MachineByAgent(agentId)?.Agent?.Results.Select(x => x.Signature) ?? [], StringComparer.Ordinal);

    /// <summary>The first result for this key that was not in the ring at send time.</summary>
    public static HubResult? FindResult(HubStateDoc doc, string agentId, string key, HashSet<string> before)
    {
        var row = doc.MachineByAgent(agentId);
        // A machine that dropped off the hub's list, or lost its agent, yields no result rather
        // than an error.
        if (row is null) return null;
        var a = row.Agent;
        if (a is null) return null;
        // The first match in ring order wins. A record whose signature was present at send time
        // never counts, even with the same command id.
        return a.Results.FirstOrDefault(x => x.Cmd == key && !before.Contains(x.Signature));
    }
}
