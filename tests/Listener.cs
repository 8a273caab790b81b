/*
 * Test fixtures. Listener serves loopback HTTP on a free port, records each request in Seen and
 * hands it with its body to the handler. TempDir gives a fresh temp folder, an indexer for paths
 * under it, and deletion on dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VallaVo.Manager.Tests;

/// <summary>A small HTTP server on 127.0.0.1 for the tests: every request goes to the handler.</summary>
sealed class Listener : IDisposable
{
    readonly HttpListener _l = new();
    public string Origin { get; }
    /// <summary>"METHOD /path?query body" of every request, in order.</summary>
    public List<string> Seen { get; } = new();

    public Listener(Func<HttpListenerRequest, string, (int Status, byte[] Body)> handle)
    {
        // Origin is fixed before Start, so tests can build URLs from it at once.
        Origin = "http://127.0.0.1:" + FreePort();
        _l.Prefixes.Add(Origin + "/");
        _l.Start();
        // A single background loop serves requests one at a time, running the handler off the test
        // thread; closing the listener makes GetContextAsync throw, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _l.GetContextAsync(); } catch { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Seen is locked because tests read it from their own thread; TrimEnd drops the
                // trailing space left by an empty body.
                lock (Seen) Seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url!.PathAndQuery} {body}".TrimEnd());
                var (status, bytes) = handle(ctx.Request, body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
    }

    public static (int, byte[]) Text(int status, string body) => (status, Encoding.UTF8.GetBytes(body));

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port; only its number is kept and the socket is stopped
        // at once.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    public void Dispose() => _l.Close();
}

/// <summary>A folder under the temp directory, removed after the test.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("vallavo-test-").FullName;
    public string this[string rel] => System.IO.Path.Combine(Path, rel);
    /// <summary>
    /// Delete failures are swallowed so a file still held open does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
