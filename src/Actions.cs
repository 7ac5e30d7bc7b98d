/*
 * Downloads over HTTP and hashes the results, feeds a small launcher window, and writes the
 * launcher's log file. Http.Get is the one network primitive. It enforces its own header, stall
 * and total deadlines and a byte cap, and it turns every outcome into a GetResult rather than
 * throwing. Fetch builds the world-config, signed-manifest and self-update downloads on top of
 * Get, each with its own retry schedule and failure codes. ChunkDownloader runs four threads that
 * claim jobs from a shared counter, verify each body with Sha and write it to every target; the
 * first failure is recorded and stops the rest. LauncherWindow accepts updates from workers only
 * through posted delegates, Ask blocks a worker until a button is clicked, and Log buffers lines
 * until a root directory is attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyveVo.Launcher
{
    /// <summary>
    /// The outcome of one Get. Kind decides which other field carries meaning: Body for Ok, Status
    /// for Status, and Why for transport failures.
    /// </summary>
    internal sealed class GetResult
    {
        internal GetKind Kind;
        internal int Status;
        internal byte[] Body;
        internal string Why;

        /// <summary>
        /// Gives a one-line description for log messages. Any kind not listed falls to the default
        /// branch and appends Why, so a null Why prints as "transport: ".
        /// </summary>
        internal string Describe()
        {
            switch (Kind)
            {
                case GetKind.Ok: return "200 (" + (Body == null ? 0 : Body.Length) + " bytes)";
                case GetKind.Status: return "HTTP " + Status;
                case GetKind.TooBig: return "body over its cap";
                case GetKind.Cancelled: return "cancelled";
                default: return "transport: " + Why;
            }
        }
    }

    /// <summary>
    /// Wraps a single HttpClient that every caller shares, including the chunk worker threads, so
    /// one instance and its connection pool serve the whole download.
    /// </summary>
    internal sealed class Http : IDisposable
    {
        private readonly System.Net.Http.HttpClient _client;

        internal Http()
        {
            // The default connection limit of 2 would serialize the parallel chunk workers.
            System.Net.ServicePointManager.DefaultConnectionLimit = 8;

            // Redirects are never followed and no cookies are kept.
            System.Net.Http.HttpClientHandler h = new System.Net.Http.HttpClientHandler();
            // With redirects off, a 3xx comes back as a Status result, which GetWithRetries then
            // classifies itself.
            h.AllowAutoRedirect = false;
            h.UseCookies = false;
            h.UseProxy = true;
            // The stream read in Get yields decompressed bytes, so the cap and the length checks
            // apply to the decoded body, not to the bytes on the wire.
            h.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                System.Net.DecompressionMethods.Deflate;

            _client = new System.Net.Http.HttpClient(h);
            // The client-level timeout is disabled because Get applies its own deadlines.
            // HttpClient's default 100 s limit would otherwise cut off long chunk downloads.
            _client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            _client.DefaultRequestHeaders.UserAgent.ParseAdd(LauncherVersion.UserAgent);
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        // Headers within headerMs, each body read within stallMs (a slow drip counts as a stall),
        // the whole thing within totalMs (0 = no total cap; then only ct or a stall ends a
        // download).
        internal GetResult Get(string url, long cap, int headerMs, int stallMs, int totalMs,
            CancellationToken ct, Action<int> onBytes)
        {
            // The stopwatch starts before the request is sent, so time spent waiting for headers
            // counts against totalMs.
            Stopwatch spent = Stopwatch.StartNew();
            System.Net.Http.HttpResponseMessage resp = null;
            try
            {
                using (System.Net.Http.HttpRequestMessage req =
                    new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                using (CancellationTokenSource headers =
                    CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The header deadline is the smaller of headerMs and totalMs. For example,
                    // 30000 and 0 give 30000, while 10000 and 10000 give 10000.
                    int hdl = headerMs;
                    if (totalMs > 0) hdl = Math.Min(hdl, totalMs);
                    headers.CancelAfter(hdl);
                    try
                    {
                        resp = _client
                            .SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
                                headers.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        // The linked source separates the caller's cancel from this method's own
                        // header deadline. Only the caller's cancel is reported as Cancelled.
                        if (ct.IsCancellationRequested)
                            return new GetResult { Kind = GetKind.Cancelled };
                        // Uses integer seconds, so 10000 ms prints as "no response in 10 s".
                        return new GetResult { Kind = GetKind.Transport,
                            Why = "no response in " + (hdl / 1000) + " s" };
                    }
                    catch (System.Net.Http.HttpRequestException ex)
                    {
                        return new GetResult { Kind = GetKind.Transport, Why = Inner(ex) };
                    }
                    catch (System.Net.WebException ex)
                    {
                        return new GetResult { Kind = GetKind.Transport,
                            Why = ex.Status + " " + ex.Message };
                    }
                    catch (IOException ex)
                    {
                        return new GetResult { Kind = GetKind.Transport,
                            Why = ex.GetType().Name + " " + ex.Message };
                    }
                }

                // Only 200 counts as success. Any other code, including 206 or a 3xx, is returned
                // as a Status result without reading the body.
                int code = (int)resp.StatusCode;
                if (code != 200)
                {
                    // Releases the connection at once. Nulling the field keeps the finally block
                    // from disposing it again.
                    resp.Dispose();
                    resp = null;
                    return new GetResult { Kind = GetKind.Status, Status = code };
                }

                Stream s = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                // Sets the initial capacity to cap+1, bounded by 1 MiB+1, so the int cast cannot
                // overflow. A 4096-byte cap starts at 4097 bytes; a 50 MB cap starts at 1 MiB+1
                // and grows from there.
                MemoryStream ms = new MemoryStream(
                    (int)Math.Min(cap + 1L, 1024L * 1024L + 1L));
                byte[] b = new byte[64 * 1024];
                long total = 0;
                while (true)
                {
                    // Each read gets stallMs, shrunk to whatever remains of the total budget. With
                    // totalMs 10000 and 9200 ms already spent, the window is 800 ms.
                    int win = stallMs;
                    if (totalMs > 0)
                    {
                        long left = totalMs - spent.ElapsedMilliseconds;
                        if (left <= 0)
                        {
                            Abort(ref resp, null);
                            return new GetResult { Kind = GetKind.Transport, Why = "timeout" };
                        }
                        win = (int)Math.Min(win, left);
                    }
                    // Wait with our own bound rather than relying on the read to honour
                    // cancellation.
                    Task<int> pending = s.ReadAsync(b, 0, b.Length);
                    bool done;
                    // Wait returns false when the window runs out, throws
                    // OperationCanceledException when ct fires, and throws AggregateException when
                    // the read itself faulted.
                    try { done = pending.Wait(win, ct); }
                    catch (OperationCanceledException)
                    {
                        Abort(ref resp, pending);
                        return new GetResult { Kind = GetKind.Cancelled };
                    }
                    catch (AggregateException ex)
                    {
                        Abort(ref resp, pending);
                        return new GetResult { Kind = GetKind.Transport, Why = Inner(ex) };
                    }
                    if (!done)
                    {
                        Abort(ref resp, pending);
                        return new GetResult { Kind = GetKind.Transport,
                            Why = "no byte for " + (win / 1000) + " s" };
                    }
                    // A read of zero bytes means the end of the body.
                    int n = pending.Result;
                    if (n <= 0) break;
                    total += n;
                    // The cap is checked before the bytes are buffered. A body of exactly cap
                    // bytes succeeds, and one byte more returns TooBig.
                    if (total > cap)
                    {
                        Abort(ref resp, null);
                        return new GetResult { Kind = GetKind.TooBig };
                    }
                    ms.Write(b, 0, n);
                    if (onBytes != null) onBytes(n);
                }
                // ToArray copies exactly the bytes written, so Body.Length equals the total read.
                return new GetResult { Kind = GetKind.Ok, Status = 200, Body = ms.ToArray() };
            }
            catch (Exception ex)
            {
                // Catches anything the specific handlers did not, such as a failure while opening
                // the content stream. If ct has fired, the result is reported as Cancelled
                // regardless of which exception arrived.
                if (ct.IsCancellationRequested) return new GetResult { Kind = GetKind.Cancelled };
                return new GetResult { Kind = GetKind.Transport,
                    Why = ex.GetType().Name + " " + Inner(ex) };
            }
            finally
            {
                // Disposes the response on any path that still holds it. The status branch and
                // Abort null it out first, so it is disposed only once.
                if (resp != null) resp.Dispose();
            }
        }

        // A stalled read must be abandoned fast: its connection is released, and whatever the
        // abandoned read eventually faults with is observed rather than left for the finalizer
        // thread.
        private static void Abort(ref System.Net.Http.HttpResponseMessage resp, Task pending)
        {
            // Errors from disposing are swallowed. Setting resp to null through ref tells Get's
            // finally block that nothing remains to dispose.
            try { if (resp != null) resp.Dispose(); } catch (Exception) { }
            resp = null;
            if (pending != null)
                pending.ContinueWith(delegate (Task x) { var _ = x.Exception; },
                    TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Unwraps one AggregateException layer, then walks to the innermost exception. For
        /// example, an HttpRequestException wrapping a WebException wrapping a SocketException
        /// yields "SocketException" plus the socket's message.
        /// </summary>
        private static string Inner(Exception e)
        {
            Exception x = e;
            if (x is AggregateException && x.InnerException != null) x = x.InnerException;
            string m = x.Message;
            while (x.InnerException != null) { x = x.InnerException; m = x.Message; }
            return x.GetType().Name + " " + m;
        }
    }

    /// <summary>
    /// Reachable is false only after both attempts fail. Fleet defaults to "" so it is never null,
    /// while ClientWinBase stays null when no entry supplies it.
    /// </summary>
    internal sealed class WorldConfig
    {
        internal bool Reachable;
        internal string ClientWinBase;
        internal string Fleet = "";
    }

    /// <summary>
    /// On success, FailCode is 0 and both arrays are set. On failure, FailCode is nonzero, Why
    /// names the file, and the arrays stay null.
    /// </summary>
    internal sealed class ManifestPair
    {
        internal byte[] Json;
        internal byte[] Sig;
        internal int FailCode;
        internal string Why;
    }

    // ---------------------------------------------------------------------------------------
    internal static class Fetch
    {
        /// <summary>
        /// Makes two attempts, each capped at 10 s for headers, for each read and in total, with a
        /// 1 s pause between them. An answer that is not JSON, or lacks "ok":true, counts as a
        /// failed attempt just like a transport error.
        /// </summary>
        internal static WorldConfig WorldConfig(Http http, string api, CancellationToken ct)
        {
            string url = api + "/world_config.php";
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                GetResult r = http.Get(url, Paths.WorldConfigCap, 10000, 10000, 10000, ct, null);
                // Cancellation becomes an exception, so callers never have to inspect a cancelled
                // result.
                if (r.Kind == GetKind.Cancelled) throw new OperationCanceledException();
                if (r.Kind == GetKind.Ok)
                {
                    try
                    {
                        Dictionary<string, object> o =
                            MiniJson.Parse(Encoding.UTF8.GetString(r.Body)) as
                                Dictionary<string, object>;
                        object ok;
                        // "ok" must be a JSON boolean true; a string "true" or the number 1 does
                        // not pass. Inside entries, unknown names are skipped, non-object items
                        // are ignored, and a later duplicate name overwrites an earlier one.
                        if (o != null && o.TryGetValue("ok", out ok) && ok is bool && (bool)ok)
                        {
                            WorldConfig w = new WorldConfig();
                            w.Reachable = true;
                            object ents;
                            if (o.TryGetValue("entries", out ents) &&
                                ents is List<object>)
                            {
                                foreach (object e in (List<object>)ents)
                                {
                                    Dictionary<string, object> d =
                                        e as Dictionary<string, object>;
                                    if (d == null) continue;
                                    string name = Json.Text(d, "name");
                                    if (name == "fleet_build_stamp")
                                        w.Fleet = Json.Text(d, "value") ?? "";
                                    else if (name == "client_win_base")
                                        w.ClientWinBase = Json.Text(d, "value");
                                }
                            }
                            Log.Info("world_config: fleet_build_stamp=" + Log.Ascii(w.Fleet));
                            return w;
                        }
                        Log.Warn("world_config answered without \"ok\":true");
                    }
                    catch (FormatException)
                    {
                        Log.Warn("world_config answered something that is not JSON");
                    }
                }
                else Log.Warn("world_config attempt " + attempt + " failed: " + r.Describe());

                // WaitOne returns true if ct is signalled during the pause, which ends the wait
                // immediately with a cancel. There is no pause after the last attempt.
                if (attempt < 2 && ct.WaitHandle.WaitOne(1000))
                    throw new OperationCanceledException();
            }
            // Unreachability is returned as a value, not thrown, so the caller chooses what to do
            // without a config.
            return new WorldConfig { Reachable = false };
        }

        /// <summary>
        /// Fetches the signature first, then the JSON, from a directory named by stamp. Either
        /// failure stops the fetch and is classified by FailOf. The bytes are returned as received;
        /// nothing here checks the signature against the JSON.
        /// </summary>
        internal static ManifestPair Manifest(Http http, string cdn, string stamp, CancellationToken ct)
        {
            string dir = cdn + "/client/win/" + stamp + "/";
            ManifestPair m = new ManifestPair();

            GetResult sig = GetWithRetries(http, dir + "manifest.sig", Paths.SigCap, ct);
            if (sig.Kind != GetKind.Ok)
            {
                m.FailCode = FailOf(sig);
                m.Why = "manifest.sig " + sig.Describe();
                return m;
            }
            GetResult json = GetWithRetries(http, dir + "manifest.json", Paths.ManifestCap, ct);
            if (json.Kind != GetKind.Ok)
            {
                m.FailCode = FailOf(json);
                m.Why = "manifest.json " + json.Describe();
                return m;
            }
            m.Sig = sig.Body;
            m.Json = json.Body;
            Log.Info("manifest " + stamp + ": " + json.Body.Length + " bytes, signature " +
                sig.Body.Length + " bytes");
            return m;
        }

        // Code 3 is only for the transport-class failures of the manifest GET: connect reset,
        // a phase deadline, an unreadable body. A 403 or 404 says the stamp the client named has
        // nothing in the CDN's allowlist, so it is code 4, and a body over its cap is not a
        // transport failure either. Code 2 is never produced from this path: nothing mismatched
        // and nothing failed its signature; the CDN simply had no manifest to give.
        private static int FailOf(GetResult r)
        {
            // A 3xx arrives here already converted to Transport by GetWithRetries, so it gets code
            // 3. Any other status, including a 5xx still failing after three attempts, gets code
            // 4.
            if (r.Kind == GetKind.Transport) return 3;
            if (r.Kind == GetKind.TooBig) return 5;
            return 4;
        }

        // Other failures get three attempts; a 403, a 404 and an over-cap body are not retried,
        // so the caller classifies against them.
        private static GetResult GetWithRetries(Http http, string url, long cap, CancellationToken ct)
        {
            GetResult last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                last = http.Get(url, cap, 30000, 30000, 0, ct, null);
                if (last.Kind == GetKind.Cancelled) throw new OperationCanceledException();
                if (last.Kind == GetKind.Ok) return last;
                if (last.Kind == GetKind.Status && (last.Status == 403 || last.Status == 404))
                    return last;
                if (last.Kind == GetKind.TooBig) return last;
                Log.Warn("GET " + url + " attempt " + attempt + " failed: " + last.Describe());
                if (attempt < 3 && ct.WaitHandle.WaitOne(attempt * 1000))
                    throw new OperationCanceledException();
            }
            // A redirect is never followed: for these CDN URLs it can only be tampering or
            // misconfiguration, and three identical 3xx answers are classified like one.
            if (last != null && last.Kind == GetKind.Status && last.Status >= 300 &&
                last.Status < 400)
                return new GetResult { Kind = GetKind.Transport, Why = "redirect " + last.Status };
            return last;
        }

        // The launcher itself as a CDN chunk: its size and SHA-256 are the signed manifest's
        // "launcher" entry's. The body leaves this method verified and heap-resident.
        internal static byte[] LauncherBytes(Http http, string cdn, LauncherEntry e, CancellationToken ct)
        {
            string url = cdn + "/client/win/launcher/" + e.sha256 + "/CyveVo.exe";
            int[] backoff = new int[] { 1000, 2000, 4000, 8000, 16000 };
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                GetResult r = http.Get(url, e.size, 30000, 30000, 0, ct, null);
                if (r.Kind == GetKind.Cancelled) throw new OperationCanceledException();
                // Compares strings ordinally, so e.sha256 must be in exactly the form Sha.Hex
                // produces, including letter case.
                if (r.Kind == GetKind.Ok && r.Body.Length == e.size &&
                    Sha.Hex(r.Body, r.Body.Length) == e.sha256)
                    return r.Body;
                Log.Warn("self-update: launcher download attempt " + attempt + " failed: " +
                    (r.Kind == GetKind.Ok ? "size or sha256 differs from the signed entry"
                                          : r.Describe()));
                if (attempt < 6 && ct.WaitHandle.WaitOne(backoff[attempt - 1]))
                    throw new OperationCanceledException();
            }
            return null;
        }
    }

    // ---------------------------------------------------------------------------------------
    internal static class Sha
    {
        // One hash instance per thread, so the workers share nothing.
        [ThreadStatic]
        private static System.Security.Cryptography.SHA256Cng _sha;

        /// <summary>
        /// A ThreadStatic field starts out null on every thread, so each thread lazily creates its
        /// own instance the first time it hashes.
        /// </summary>
        private static System.Security.Cryptography.SHA256Cng Instance()
        {
            if (_sha == null) _sha = new System.Security.Cryptography.SHA256Cng();
            return _sha;
        }

        internal static string Hex(byte[] data, int length)
        {
            System.Security.Cryptography.SHA256Cng s = Instance();
            // Initialize clears any state a cancelled File call left behind on this thread.
            s.Initialize();
            byte[] h = s.ComputeHash(data, 0, length);
            return CyveVo.Launcher.Hex.Lower(h);
        }

        /// <summary>
        /// Reads the file in 1 MiB blocks. The share flags let other handles write or delete the
        /// file while it is being hashed. A cancel throws after a block is read but before it is
        /// hashed, leaving a partial state that the next call's Initialize clears.
        /// </summary>
        internal static string File(string path, CancellationToken ct, Action<int> onBytes)
        {
            System.Security.Cryptography.SHA256Cng s = Instance();
            s.Initialize();
            byte[] b = new byte[1024 * 1024];
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete, 4096,
                       FileOptions.SequentialScan))
            {
                int n;
                while ((n = f.Read(b, 0, b.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    s.TransformBlock(b, 0, n, null, 0);
                    if (onBytes != null) onBytes(n);
                }
            }
            // The empty final block completes the hash; s.Hash is only valid after this call.
            s.TransformFinalBlock(new byte[0], 0, 0);
            string hx = CyveVo.Launcher.Hex.Lower(s.Hash);
            s.Initialize();
            return hx;
        }
    }

// ---------------------------------------------------------------------------------------
internal sealed class DlJob
{
    /// <summary>
    /// One distinct chunk, named by its SHA-256, with Length as its exact size. Targets lists every
    /// file and offset that receive the same bytes, so repeated content is fetched once and written
    /// several times.
    /// </summary>
    internal string Hash;
    internal int Length;
    internal readonly List<ChunkTarget> Targets = new List<ChunkTarget>();
    internal int FirstFile;
    internal long FirstOffset;
}

internal struct ChunkTarget
{
    /// <summary>
    /// File is the index passed to writers.Write, and Offset is the byte position within that file.
    /// </summary>
    internal int File;
    internal long Offset;
    internal ChunkTarget(int file, long offset) { File = file; Offset = offset; }
}

internal static class ChunkDownloader
{
    /// <summary>
    /// Reports the total size before checking for an empty list, so even zero jobs produce a
    /// DownloadBegin. Four threads then pull jobs until all are done or stop fires. After every
    /// thread has been joined, a recorded failure takes precedence over a user cancel.
    /// </summary>
    internal static void Run(Ctx c, List<DlJob> jobs, FileWriters writers, Reporter rep)
    {
        long total = 0;
        foreach (DlJob j in jobs) total += j.Length;
        rep.DownloadBegin(total);
        if (jobs.Count == 0) return;

        long done = 0;
        // Starting at -1 means the first Interlocked.Increment returns index 0. Each index goes to
        // exactly one thread.
        int next = -1;
        int failCode = 0;
        string failWhy = null;
        // One timestamp is shared by all workers, so a byte from any worker restarts the
        // ten-minute silence limit. The limit therefore measures the whole download, not a single
        // chunk.
        long lastByteTicks = DateTime.UtcNow.Ticks;
        object failLock = new object();

        using (CancellationTokenSource stop =
            CancellationTokenSource.CreateLinkedTokenSource(c.Cancel))
        {
            Action<int, string> fail = delegate (int code, string why)
            {
                // Only the first failure's code and reason are kept. Later failures, often caused
                // by the cancel itself, do not overwrite them.
                lock (failLock) { if (failCode == 0) { failCode = code; failWhy = why; } }
                stop.Cancel();
            };
            // Fires for every read of any body, including bodies that later fail the hash check.
            Action<int> onBytes = delegate (int n)
            {
                Interlocked.Exchange(ref lastByteTicks, DateTime.UtcNow.Ticks);
                rep.Waiting(false);
            };
            int[] backoff = new int[] { 1000, 2000, 4000, 8000, 16000 };
            List<Thread> threads = new List<Thread>();
            for (int t = 0; t < 4; t++)
            {
                Thread th = new Thread(delegate ()
                {
                    // A Guid-derived seed keeps threads created within the same clock tick from
                    // drawing identical jitter.
                    Random jitter = new Random(Guid.NewGuid().GetHashCode());
                    int i;
                    while ((i = Interlocked.Increment(ref next)) < jobs.Count && !stop.IsCancellationRequested)
                    {
                        DlJob j = jobs[i];
                        string url = c.Cdn + "/client/win/chunks/" + j.Hash;
                        int att = 0;   // attempts that produced a body or a CDN answer
                        int cut = 0;   // transport failures, which buy patience instead
                        while (!stop.IsCancellationRequested)
                        {
                            // Passing the chunk length as the cap makes any longer body a TooBig
                            // result instead of buffering it.
                            GetResult r = c.Http.Get(url, j.Length, 30000, 30000, 0, stop.Token, onBytes);
                            // Cancelled here means stop fired, from the user or another worker's
                            // failure, so the thread leaves without recording anything.
                            if (r.Kind == GetKind.Cancelled) return;
                            if (r.Kind == GetKind.Transport)
                            {
                                // A cut connection says nothing about the chunk, so it never
                                // costs one of the six attempts a real answer's corruption
                                // does; only a connection that yields nothing for ten minutes
                                // runs out.
                                rep.Waiting(true);
                                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastByteTicks) >
                                    TimeSpan.FromMinutes(10).Ticks)
                                {
                                    fail(3, "no byte for 10 minutes; last: " + r.Why);
                                    return;
                                }
                                // cut 0, 1, 2 and 3 wait 1, 2, 4 and 8 s; from 4 onward the wait
                                // stays at 16 s. Each wait adds 0–500 ms of jitter, and Min(cut,
                                // 4) keeps the shift small however high cut grows.
                                int ms = Math.Min(16000, 1000 << Math.Min(cut, 4)) + jitter.Next(0, 501);
                                cut++;
                                Log.Warn("chunk " + j.Hash + " transport failure (" + r.Why +
                                    "): waiting " + ms + " ms for the connection, no attempt spent");
                                if (stop.Token.WaitHandle.WaitOne(ms)) return;
                                continue;
                            }

                            // Ok and TooBig mean the CDN delivered bytes; a Status means it
                            // answered without usable content.
                            bool withContent = r.Kind == GetKind.Ok || r.Kind == GetKind.TooBig;
                            if (r.Kind == GetKind.Ok && r.Body.Length == j.Length &&
                                Sha.Hex(r.Body, r.Body.Length) == j.Hash)
                            {
                                try
                                {
                                    // A write error for any target stops the entire download with
                                    // code 11, not just this chunk.
                                    foreach (ChunkTarget target in j.Targets)
                                        writers.Write(target.File, target.Offset, r.Body, j.Length);
                                }
                                catch (Exception ex)
                                {
                                    fail(11, "write failed: " + ex.GetType().Name + ": " + ex.Message);
                                    return;
                                }
                                // Interlocked.Add gives a running total across threads, so the
                                // reported progress is the sum of all finished chunks.
                                long soFar = Interlocked.Add(ref done, j.Length);
                                rep.Waiting(false);
                                rep.Download(soFar, total);
                                break;
                            }

                            // Counts Status answers, oversize bodies and hash or length
                            // mismatches. The sixth such answer ends the download.
                            att++;
                            string why = r.Kind == GetKind.Ok ? "sha256 or length mismatch" : r.Describe();
                            if (att >= 6)
                            {
                                // Only the last attempt decides the code: 5 if it delivered
                                // content, 4 if it was an HTTP status.
                                fail(withContent ? 5 : 4, "chunk " + j.Hash + " failed 6 attempts, last: " + why);
                                return;
                            }
                            // att is 1 to 5 here, because the sixth attempt returns first, so the
                            // index stays within the five backoff entries.
                            int back = backoff[att - 1] + jitter.Next(0, 501);
                            Log.Warn("chunk " + j.Hash + " attempt " + att + " failed (" + why +
                                "); retry in " + back + " ms");
                            if (stop.Token.WaitHandle.WaitOne(back)) return;
                        }
                    }
                });
                // Background threads do not keep the process alive if the main thread exits.
                th.IsBackground = true;
                th.Start();
                threads.Add(th);
            }
            // Joining every thread before reading failCode and done guarantees that all writes to
            // them are finished and visible.
            foreach (Thread th in threads) th.Join();
        }
        rep.Waiting(false);

        if (failCode != 0)
        {
            Log.Error("download stopped: " + failWhy);
            throw new LauncherFail(failCode, failWhy);
        }
        // Reached only without a recorded failure; a cancelled run then surfaces as
        // OperationCanceledException.
        if (c.Cancel.IsCancellationRequested) throw new OperationCanceledException();
        Log.Info("downloaded " + Interlocked.Read(ref done) + " bytes in " + jobs.Count + " chunks");
    }
}

// ---------------------------------------------------------------------------------------
// The launcher's small window: a title, a status line, a progress bar, a detail line and two
// buttons. Workers touch it only through Post(), which marshals onto the window thread.
internal sealed class LauncherWindow : Form
{
    /// <summary>
    /// None is the value only while a question is still unanswered.
    /// </summary>
    internal enum Choice { None, Primary, Secondary }

    private readonly Label _title;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly ProgressBar _bar;
    private readonly Button _primary;
    private readonly Button _secondary;
    // The answer in _choice, not its arrival on _choiceEvent, is what a question's caller
    // reads; volatile so a reader blocked on the event sees what the window thread wrote.
    private volatile Choice _choice;
    /// <summary>
    /// True while Ask is waiting. Status, detail and bar updates are suppressed so they cannot
    /// overwrite the question on screen.
    /// </summary>
    private volatile bool _asking;
    /// <summary>
    /// Decides whether the secondary button or a close attempt cancels the work when no question is
    /// open.
    /// </summary>
    private volatile bool _cancelable;
    // Only a close the program itself asked for is honoured; any other close is treated as
    // a click on the secondary button.
    private volatile bool _allowClose;
    private readonly ManualResetEventSlim _choiceEvent = new ManualResetEventSlim(false);
    /// <summary>
    /// Cancelled by the Cancel button or by the window closing, and exposed to workers as
    /// CancelToken.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

    /// <summary>
    /// Positions are in 96-dpi units and scaled by DPI auto-scaling. Both buttons stay hidden until
    /// SetCancelable or Ask shows them, and the bar's 0–1000 range matches SetBar's per-mille
    /// scale.
    /// </summary>
    internal LauncherWindow()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        Text = "CyveVo";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 210);
        ShowInTaskbar = true;
        // If the icon cannot be extracted, the default form icon remains.
        try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
        catch (Exception) { }

        _title = new Label { Text = "CyveVo", AutoSize = true, Location = new Point(22, 14),
            Font = new Font(Font.FontFamily, 16f, FontStyle.Bold) };
        _status = new Label { Text = "", AutoSize = false, AutoEllipsis = true,
            Location = new Point(24, 58), Size = new Size(472, 40) };
        _bar = new ProgressBar { Location = new Point(24, 100), Size = new Size(472, 18),
            Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30 };
        _detail = new Label { Text = "", AutoSize = false, AutoEllipsis = true,
            Location = new Point(24, 124), Size = new Size(472, 22) };
        _secondary = new Button { Text = "Cancel", Size = new Size(104, 30),
            Location = new Point(392, 164), Visible = false, UseVisualStyleBackColor = true };
        _primary = new Button { Text = "Install", Size = new Size(104, 30),
            Location = new Point(278, 164), Visible = false, UseVisualStyleBackColor = true };
        _primary.Click += delegate (object s, EventArgs e) { OnPrimary(); };
        _secondary.Click += delegate (object s, EventArgs e) { OnSecondary(); };

        Controls.Add(_title);
        Controls.Add(_status);
        Controls.Add(_bar);
        Controls.Add(_detail);
        Controls.Add(_primary);
        Controls.Add(_secondary);
        ResumeLayout(false);
        PerformLayout();
    }

    internal CancellationToken CancelToken { get { return _cancel.Token; } }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Failing to activate or bring the window forward is ignored.
        try { Activate(); Native.Front(Handle); } catch (Exception) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A Windows shutdown is allowed through so the window does not hold up logoff. Any other
        // unrequested close keeps the window open and acts like the secondary button.
        if (!_allowClose && e.CloseReason != CloseReason.WindowsShutDown)
        {
            e.Cancel = true;
            OnSecondary();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (_asking)
        {
            // An asker is blocked on the event and the window is gone: a question it died
            // under resolves to the secondary choice.
            _choice = Choice.Secondary;
            _asking = false;
        }
        // Setting the event releases a waiting Ask. Cancelling _cancel stops workers, and the
        // guard covers a source that is already disposed.
        _choiceEvent.Set();
        try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
        base.OnFormClosed(e);
    }

    private void OnPrimary()
    {
        // Clicks outside a question are ignored. _choice is written before Set so the released Ask
        // reads the answer.
        if (!_asking) return;
        _choice = Choice.Primary;
        _asking = false;
        _choiceEvent.Set();
    }

    private void OnSecondary()
    {
        // During a question this answers Secondary. Otherwise, if cancelable, it cancels once and
        // disables the button so repeated clicks do nothing; in any other state it does nothing.
        if (_asking) { _choice = Choice.Secondary; _asking = false; _choiceEvent.Set(); return; }
        if (_cancelable) { _cancelable = false; _secondary.Enabled = false; _cancel.Cancel(); }
    }

    private void Post(Action a)
    {
        try
        {
            // BeginInvoke queues the delegate without waiting. Calls made before the handle
            // exists, or after disposal, are dropped. An InvalidOperationException from a handle
            // destroyed between the check and the call is swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(a);
        }
        catch (InvalidOperationException) { }
    }

    internal void SetStatus(string text)
    {
        // _asking is read on the window thread when the delegate runs, not when SetStatus is
        // called.
        Post(delegate { if (!_asking) _status.Text = text ?? ""; });
    }

    internal void SetDetail(string text)
    {
        Post(delegate { if (!_asking) _detail.Text = text ?? ""; });
    }

    internal void SetBar(double fraction)
    {
        Post(delegate
        {
            if (_asking) return;
            // NaN hides the bar and a negative value switches to marquee. Otherwise the fraction
            // is clamped to [0, 1] and scaled to per mille, so 0.4567 becomes 457 and 1.7 becomes
            // 1000.
            if (double.IsNaN(fraction)) { _bar.Visible = false; return; }
            _bar.Visible = true;
            if (fraction < 0)
            {
                if (_bar.Style != ProgressBarStyle.Marquee) _bar.Style = ProgressBarStyle.Marquee;
                return;
            }
            if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
            int v = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fraction)) * 1000.0);
            if (_bar.Value != v) _bar.Value = v;
        });
    }

    internal void SetCancelable(bool on)
    {
        // Once cancelled, the window never becomes cancelable again, whatever on asks for.
        _cancelable = on && !_cancel.IsCancellationRequested;
        Post(delegate
        {
            _primary.Visible = false;
            _secondary.Text = "Cancel";
            _secondary.Enabled = true;
            _secondary.Visible = on;
        });
    }

    // Blocks the calling worker until the user picks a button or the window closes; there
    // is no timeout.
    internal Choice Ask(string status, string detail, string primary, string secondary)
    {
        // _choice and the event are reset before _asking is set, so a click arriving after _asking
        // is set records into a fresh state.
        _cancelable = false;
        _choiceEvent.Reset();
        _choice = Choice.None;
        _asking = true;
        // A null primary hides that button and makes the secondary the Enter-key default.
        Post(delegate
        {
            _status.Text = status ?? "";
            _detail.Text = detail ?? "";
            _bar.Visible = false;
            _primary.Text = primary ?? "";
            _primary.Visible = primary != null;
            _primary.Enabled = true;
            _secondary.Text = secondary;
            _secondary.Visible = true;
            _secondary.Enabled = true;
            if (primary != null) { AcceptButton = _primary; _primary.Focus(); }
            else { AcceptButton = _secondary; _secondary.Focus(); }
        });
        // Must not be called on the window thread: Wait would block the very thread that has to
        // show the question and handle the click.
        _choiceEvent.Wait();
        // Afterwards the buttons are hidden, the detail is cleared and the bar reappears, but the
        // status keeps the question text until the next SetStatus.
        Post(delegate
        {
            _primary.Visible = false;
            _secondary.Visible = false;
            _detail.Text = "";
            _bar.Visible = true;
        });
        return _choice;
    }

    internal bool Cancelled { get { return _cancel.IsCancellationRequested; } }

    // A permitted close of the launcher's own window; a no-op once the window is already gone.
    internal void CloseFromWorker()
    {
        // The flag is set before the close is posted, so OnFormClosing sees it and lets this close
        // through.
        _allowClose = true;
        Post(delegate { Close(); });
    }
}

// ---------------------------------------------------------------------------------------
// The launcher's event log.

internal static class Log
{
    /// <summary>
    /// Checked before each append. A file already over 1 MiB is moved to launcher.1.log, replacing
    /// any older archive, so at most one archive exists.
    /// </summary>
    private const long RotateAt = 1024L * 1024;   // 1 MiB
    /// <summary>
    /// The buffer is limited to 4000 lines; lines beyond that are discarded until a directory is
    /// attached.
    /// </summary>
    private const int BufferCap = 4000;

    // until a root is known, lines are remembered rather than lost, and then replayed into
    // the first launcher.log
    private static System.Collections.Generic.List<string> _buffer =
        new System.Collections.Generic.List<string>();
    /// <summary>
    /// Null until the first successful attach; once set, it never changes.
    /// </summary>
    private static string _dir;
    private static string _root;
    /// <summary>
    /// With auto-attach on, every Write retries attaching to _root, so a root directory created
    /// later is picked up.
    /// </summary>
    private static bool _auto;
    private static bool _disabled;

    private static readonly object Gate = new object();
    private static readonly int Pid =
        System.Diagnostics.Process.GetCurrentProcess().Id;

    /// <summary>
    /// Disabling is permanent and drops any buffered lines.
    /// </summary>
    internal static void Disable()
    {
        lock (Gate) { _disabled = true; _buffer = null; }
    }

    /// <summary>
    /// Without autoAttach, the root is only remembered; TryAttach must be called for logging to
    /// reach a file.
    /// </summary>
    internal static void SetRoot(string root, bool autoAttach)
    {
        lock (Gate)
        {
            _root = root;
            _auto = autoAttach;
            if (autoAttach) AttachLocked(root);
        }
    }

    internal static void TryAttach(string root)
    {
        lock (Gate) { AttachLocked(root); }
    }

    /// <summary>
    /// Callers hold Gate. Attaching succeeds only once, and only for an existing root. The logs
    /// directory itself is created on the first Append. Buffered lines are replayed in a single
    /// append.
    /// </summary>
    private static void AttachLocked(string root)
    {
        if (_disabled || _dir != null) return;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
        _dir = System.IO.Path.Combine(root, "logs");
        if (_buffer != null && _buffer.Count > 0)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string l in _buffer) sb.Append(l).Append('\n');
            Append(sb.ToString());
        }
        _buffer = null;
    }

    internal static void Info(string text) { Write("INFO", text); }
    internal static void Warn(string text) { Write("WARN", text); }
    internal static void Error(string text) { Write("ERROR", text); }

    /// <summary>
    /// Keeps printable ASCII, turns a tab into a space, and replaces everything else, including
    /// newlines, with '?', so one call always yields one log line. For example, "a\tb\né" becomes
    /// "a b??".
    /// </summary>
    internal static string Ascii(string s)
    {
        if (s == null) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char x in s)
            sb.Append(x >= 0x20 && x <= 0x7e ? x : x == '\t' ? ' ' : '?');
        return sb.ToString();
    }

    /// <summary>
    /// The line is formatted outside the lock. The buffer-or-append decision and the write happen
    /// under Gate, so lines from different threads never interleave.
    /// </summary>
    private static void Write(string level, string text)
    {
        string line = System.DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                          System.Globalization.CultureInfo.InvariantCulture) +
            " " + level + " [" + Pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "] " + Ascii(text);
        lock (Gate)
        {
            if (_disabled) return;
            if (_dir == null && _auto) AttachLocked(_root);
            if (_dir == null)
            {
                if (_buffer != null && _buffer.Count < BufferCap) _buffer.Add(line);
                return;
            }
            Append(line + "\n");
        }
    }

    /// <summary>
    /// Callers hold Gate. Makes up to five tries, sleeping 20 ms after each IOException; after the
    /// fifth failure the text is lost. An access denial gives up at once, and a failed rotation
    /// still lets the append go to the current file.
    /// </summary>
    private static void Append(string text)
    {
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                string cur = System.IO.Path.Combine(_dir, "launcher.log");
                FileInfo fi = new FileInfo(cur);
                if (fi.Exists && fi.Length > RotateAt)
                {
                    string arch = System.IO.Path.Combine(_dir, "launcher.1.log");
                    try
                    {
                        if (File.Exists(arch)) File.Delete(arch);
                        File.Move(cur, arch);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Append mode writes at the end of the file, and sharing ReadWrite and Delete lets
                // other processes keep the log open while this one writes.
                using (FileStream fs = new FileStream(cur, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete))
                    fs.Write(bytes, 0, bytes.Length);
                return;
            }
            catch (IOException)
            {
                // the file may be briefly held by another writer
                Thread.Sleep(20);
            }
            catch (UnauthorizedAccessException) { return; }
        }
    }
}
}
