/*
 * Serves file-manager requests that arrive as FILE frames. HandleAsync dispatches each frame by
 * its op byte to a listing, upload, download, mkdir, delete or peer-abort handler, and each
 * handler replies through the send delegate that came with the frame. Every peer path goes through
 * Validate, which canonicalizes it and requires it to lie under a root gathered at construction.
 * An upload spans several frames, so its state lives in _uploads, keyed by transfer id, from begin
 * through chunks to eof, and a timer removes uploads that stop receiving chunks. Each download
 * runs on its own task, with its cancellation source in _downloads so a peer err or Dispose can
 * stop it; _lock guards both dictionaries.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RemoteDesk.Agent.Files;

/// <summary>
/// High-level file-manager operations carried as FILE control frames.
///
/// Control frames are JSON metadata on <see cref="FrameType.File"/>.
/// ops: 1 upload.begin {path,size}; 2 chunk {seq} + Data; 3 eof {sha256} / upload.done
///      {ok,receivedBytes,sha256}; 4 list.req {path} -> 5 list.resp {path,entries};
///      6 download.begin {path} -> 10 download.meta {size} -> 2 chunks -> 3 eof {sha256,size};
///      7 err {message}; 8 mkdir {path}; 9 delete {path}.
/// Chunks carry an explicit sequence number and the agent enforces in-order receipt
/// (an out-of-order chunk aborts the upload).
///
/// Security: every absolute path is canonicalized and must resolve under an allowed root
/// (drive roots + USERPROFILE) or the operation is rejected. Destination writes are atomic:
/// temp→verify→rename.
/// </summary>
public sealed class FileService : IDisposable
{
    /// <summary>
    /// These codes are matched against hdr.Op and passed to FrameCodec.EncodeFile. Op 3 has three
    /// uses: the peer's upload eof, the agent's upload.done reply, and the last frame of a
    /// download.
    /// </summary>
    const byte OpUploadBegin = 1, OpChunk = 2, OpEof = 3, OpListReq = 4, OpListResp = 5,
               OpDownloadBegin = 6, OpErr = 7, OpMkdir = 8, OpDelete = 9, OpMeta = 10;

    /// <summary>How long a partial upload may sit with no incoming chunk before it is aborted
    /// (orphan cleanup).</summary>
    static readonly TimeSpan UploadIdleTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// This is the read size for download chunks. A 150,000-byte file normally goes out as chunks
    /// of 65,536, 65,536 and 18,928 bytes, with seq 0, 1 and 2.
    /// </summary>
    const int ChunkSize = 64 * 1024;                       // 64KB frames
    /// <summary>
    /// UploadBeginAsync checks this after removing any entry with the same id. A ninth distinct
    /// transfer is refused, but a re-begin of an id already in progress is not.
    /// </summary>
    const int MaxConcurrentUploads = 8;

    readonly Action<string> _log;
    /// <summary>
    /// These normalized roots are computed once, in the constructor. A drive that becomes ready
    /// later is not allowed until a new FileService is created.
    /// </summary>
    readonly string[] _allowedRoots;
    /// <summary>
    /// Guards _uploads and _downloads. Chunk writes, hashing and sends run outside it. Opening the
    /// temp stream in UploadBeginAsync, and the aborts in UploadBeginAsync and Dispose, run inside
    /// it.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// An entry lives from a successful begin until eof, an abort, the idle sweep or Dispose
    /// removes it. Whichever path removes it must close its stream and hash.
    /// </summary>
    readonly Dictionary<uint, UploadState> _uploads = new();
    /// <summary>
    /// Maps a transfer id to the cancellation source of its running download. The download task
    /// removes the entry itself when it finishes.
    /// </summary>
    readonly Dictionary<uint, CancellationTokenSource> _downloads = new();
    readonly System.Threading.Timer _idleSweeper;

    /// <summary>
    /// Written and NextSeq change only in ChunkAsync. Send is stored so the idle sweep, which has
    /// no frame in hand, can still report to the peer.
    /// </summary>
    sealed class UploadState
    {
        public required string TempPath;
        public required string FinalPath;
        public required FileStream Stream;
        public required IncrementalHash Hash;
        public required Func<Frame, CancellationToken, Task> Send;
        public long Written;
        /// <summary>
        /// Eof requires Written to equal this value exactly. ChunkAsync refuses any chunk that
        /// would take Written past it.
        /// </summary>
        public long Declared;          // byte count declared in upload.begin (size guard)
        public long NextSeq;           // next chunk sequence number expected
        /// <summary>
        /// Set when the state is created and refreshed by each accepted chunk. The idle sweep
        /// compares it against UploadIdleTimeout.
        /// </summary>
        public DateTime LastActivity = DateTime.UtcNow;
    }

    /// <summary>
    /// The allowed roots are fixed here. The sweeper first fires 15 seconds after construction and
    /// then every 15 seconds.
    /// </summary>
    public FileService(Action<string> log)
    {
        _log = log;
        _allowedRoots = BuildAllowedRoots();
        // Idle timeout is checked on a short interval against each upload's LastActivity stamp;
        // see SweepIdleUploads.
        _idleSweeper = new System.Threading.Timer(_ => SweepIdleUploads(), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// A drive whose readiness or root lookup throws is skipped, so construction does not fail. The
    /// user profile folder is added as well. Distinct, ignoring case, collapses repeated entries
    /// such as two identical drive roots into one.
    /// </summary>
    static string[] BuildAllowedRoots()
    {
        var roots = new List<string>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try { if (d.IsReady) roots.Add(Normalize(d.RootDirectory.FullName)); } catch { }
        }
        try { roots.Add(Normalize(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))); } catch { }
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Handles one FILE frame.</summary>
    public Task HandleAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        // A download is started but not awaited, so the caller can keep handling frames, including
        // an op-7 cancel for that same transfer. Every other op returns a task for the caller to
        // await. An unknown op is only logged.
        switch (hdr.Op)
        {
            case OpListReq: return ListAsync(hdr, send, ct);
            case OpUploadBegin: return UploadBeginAsync(hdr, send, ct);
            case OpChunk: return ChunkAsync(hdr, send, ct);
            case OpEof: return EofAsync(hdr, send, ct);
            case OpMkdir: return MkdirAsync(hdr, send, ct);
            case OpDelete: return DeleteAsync(hdr, send, ct);
            // An op 7 from the peer is a cancel. The agent sends its own errors with the same op.
            case OpErr: return AbortFromPeerAsync(hdr);
            case OpDownloadBegin: StartDownload(hdr, send, ct); return Task.CompletedTask;
            default:
                _log($"FILE: unknown op {hdr.Op} (transfer {hdr.TransferId})");
                return Task.CompletedTask;
        }
    }

    // ---------------------------------------------------------------- list (op 4/5)

    async Task ListAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        try
        {
            // MetaString returns null when the meta is empty, is not valid JSON, or has no string
            // path. All of these fall into the drive-list branch below.
            var path = MetaString(hdr, "path") ?? "";

            // Empty path = caller wants the drive list.
            if (string.IsNullOrWhiteSpace(path))
            {
                var drives = new List<object>();
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (SafeIsReady(d))
                        drives.Add(new { name = d.RootDirectory.FullName, isDir = true, size = 0L, mtime = 0L });
                }
                await SendListRespAsync(hdr.TransferId, "", drives, send, ct);
                return;
            }

            // Validate throws UnauthorizedAccessException for a path outside the allowed roots.
            // The catch below turns that into an op-7 err.
            var full = Validate(path);
            if (!Directory.Exists(full)) { await SendErrAsync(hdr.TransferId, "not a directory: " + full, send, ct); return; }

            var entries = new List<object>();
            var di = new DirectoryInfo(full);
            // A directory that cannot be read yields no entries rather than an error.
            // Subdirectories come before files, and both have size 0 when their size is unknown.
            foreach (var sub in SafeEnumerate(() => di.GetDirectories()))
                entries.Add(new { name = sub.Name, isDir = true, size = 0L, mtime = ToUnixMs(SafeWriteTime(sub)) });
            foreach (var f in SafeEnumerate(() => di.GetFiles()))
                entries.Add(new { name = f.Name, isDir = false, size = SafeLength(f), mtime = ToUnixMs(SafeWriteTime(f)) });

            await SendListRespAsync(hdr.TransferId, full, entries, send, ct);
        }
        catch (Exception ex) { await SendErrAsync(hdr.TransferId, ex.Message, send, ct); }
    }

    /// <summary>
    /// Builds the op-5 reply. The drive list uses an empty path, and a directory listing uses the
    /// canonical full path.
    /// </summary>
    Task SendListRespAsync(uint transferId, string path, List<object> entries, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        // op 5: {"path": ..., "entries":[{name,isDir,size,mtime},...]}
        var meta = JsonSerializer.SerializeToUtf8Bytes(new { path, entries });
        var data = FrameCodec.EncodeFile(OpListResp, transferId, meta);
        _log($"FILE list -> {entries.Count} entries in '{path}'");
        return send(new Frame(FrameType.File, transferId, data), ct);
    }

    // ---------------------------------------------------------------- upload (op 1/2/3)

    async Task UploadBeginAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        try
        {
            // Both fields are required. A size that is missing, not a number, or not an integer
            // that fits in a long makes MetaLong return null, so the upload is rejected.
            var path = MetaString(hdr, "path") ?? throw new InvalidDataException("upload missing 'path'");
            var declaredSize = MetaLong(hdr, "size") ?? throw new InvalidDataException("upload missing required 'size' (declared byte count)");
            if (declaredSize < 0) throw new InvalidDataException("invalid declared size");
            var full = Validate(path);
            var dir = Path.GetDirectoryName(full);
            // Missing parent directories are created before the temp file is opened, so an upload
            // may leave new empty folders behind even if it later fails.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temp file sits beside the target, named like report.pdf.<8 hex chars>.rdpart.
            // That keeps the final File.Move within one directory.
            var temp = Path.Combine(dir ?? "", Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".rdpart");

            lock (_lock)
            {
                // A re-begin for the same transfer aborts the previous one.
                if (_uploads.Remove(hdr.TransferId, out var old))
                    AbortUploadState(old, "replaced by a new transfer with the same id");
                // Cap concurrent uploads so a misbehaving peer cannot exhaust file handles.
                if (_uploads.Count >= MaxConcurrentUploads)
                    throw new InvalidOperationException($"too many concurrent uploads (max {MaxConcurrentUploads})");
                // CreateNew throws if the temp name already exists. Opening the stream inside the
                // lock makes the count check and the insertion one step. If opening throws,
                // nothing is added and the peer gets an err.
                var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                _uploads[hdr.TransferId] = new UploadState
                {
                    TempPath = temp,
                    FinalPath = full,
                    Stream = stream,
                    Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
                    Send = send,
                    Declared = declaredSize,
                };
            }
            _log($"FILE upload begin -> {full} via {Path.GetFileName(temp)} ({declaredSize} bytes declared, transfer {hdr.TransferId})");
        }
        catch (Exception ex) { await SendErrAsync(hdr.TransferId, ex.Message, send, ct); }
    }

    async Task ChunkAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        UploadState? up;
        // Only the lookup is locked. The sequence check, write and hash below run on the state
        // outside the lock.
        lock (_lock) { _uploads.TryGetValue(hdr.TransferId, out up); }
        if (up is null) { await SendErrAsync(hdr.TransferId, "chunk for unknown transfer", send, ct); return; }
        try
        {
            var seq = MetaLong(hdr, "seq") ?? throw new InvalidDataException("chunk missing required 'seq'");
            // An out-of-order chunk would otherwise be written as a silently defective file;
            // reject it and abort instead.
            if (seq != up.NextSeq)
                throw new InvalidDataException($"chunk out of order: got seq {seq}, expected {up.NextSeq}");
            // NextSeq is advanced before the size check. If that check fails, the whole upload is
            // aborted anyway, so the skipped number is never reused.
            up.NextSeq++;

            // With Declared 100,000 and Written 65,536, a further 65,536-byte chunk would reach
            // 131,072. That exceeds the declared size, so the upload is aborted.
            var data = hdr.Data;
            // Never write past the declared byte count from upload.begin.
            if (up.Written + data.Length > up.Declared)
                throw new InvalidDataException($"received bytes beyond the declared size ({up.Declared})");
            await up.Stream.WriteAsync(data, ct);
            up.Hash.AppendData(data.Span);
            up.Written += data.Length;
            // Only a chunk that passes every check and is written counts as activity.
            up.LastActivity = DateTime.UtcNow;
        }
        catch (Exception ex) { AbortUpload(hdr.TransferId, log: false); await SendErrAsync(hdr.TransferId, ex.Message, send, ct); }
    }

    /// <summary>
    /// The state is removed before any work, so a late chunk or the idle sweep can no longer find
    /// it. An eof for an unknown id is ignored without a reply.
    /// </summary>
    async Task EofAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        UploadState? up;
        lock (_lock) { _uploads.Remove(hdr.TransferId, out up); }
        if (up is null) return;
        var validated = false;
        try
        {
            // The temp stream must be flushed and closed before the move. It was opened with
            // FileShare.None.
            await up.Stream.FlushAsync(ct);
            up.Stream.Dispose();
            // Checks run in order: the sha256 must be present, the byte count must match, and then
            // the hash is compared. Any failure lands in the catch below.
            var wantSha = MetaString(hdr, "sha256");
            if (string.IsNullOrEmpty(wantSha))
                throw new InvalidDataException("upload missing required 'sha256' in EOF");
            // Enforce the declared size, not just the sha: catches a truncated/padded stream.
            if (up.Written != up.Declared)
                throw new InvalidDataException($"size mismatch: wrote {up.Written} bytes, declared {up.Declared}");
            // The digest is produced as lowercase hex but compared ignoring case, so the peer may
            // send it in either case.
            var got = Convert.ToHexString(up.Hash.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(got, wantSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("sha256 mismatch on upload");

            // overwrite: true replaces an existing file at the destination.
            File.Move(up.TempPath, up.FinalPath, overwrite: true); // atomic publish
            // Once the move has succeeded, a failure while sending upload.done must not try to
            // delete the temp file. It no longer exists, because it has become the destination.
            validated = true;
            var doneMeta = JsonSerializer.SerializeToUtf8Bytes(new { ok = true, receivedBytes = up.Written, sha256 = got });
            var doneData = FrameCodec.EncodeFile(OpEof, hdr.TransferId, doneMeta);
            await send(new Frame(FrameType.File, hdr.TransferId, doneData), ct);
            _log($"FILE upload complete: {up.FinalPath} ({up.Written} bytes, sha256 verified, transfer {hdr.TransferId})");
        }
        catch (Exception ex)
        {
            // The stream may already have been disposed in the try block, and disposing again is
            // harmless.
            try { up.Stream.Dispose(); } catch { }
            // A failed integrity check must never leave a corrupt/partial file at the final
            // destination: operate only ever on the temp path and delete it on mismatch.
            if (!validated) TryDelete(up.TempPath);
            _log($"FILE upload FAILED (transfer {hdr.TransferId}): {ex.Message} — temp deleted, destination untouched");
            await SendErrAsync(hdr.TransferId, ex.Message, send, ct);
        }
        finally { up.Hash.Dispose(); }
    }

    /// <summary>Peer-initiated cancel: treat an incoming op-7 like a local abort so the temp
    /// file is removed and a running download stops.</summary>
    Task AbortFromPeerAsync(FileHeader hdr)
    {
        var reason = MetaString(hdr, "message") ?? "aborted by peer";
        // This does nothing when the id has no open upload. The same id is then checked against
        // running downloads.
        AbortUpload(hdr.TransferId, log: true, reason: reason);
        CancellationTokenSource? cts;
        // The source is read under the lock and cancelled outside it. The download task's finally
        // block removes the entry and disposes it.
        lock (_lock) { _downloads.TryGetValue(hdr.TransferId, out cts); }
        if (cts is not null)
        {
            _log($"FILE download cancelled by peer (transfer {hdr.TransferId}): {reason}");
            try { cts.Cancel(); } catch { }
        }
        return Task.CompletedTask;
    }

    /// <summary>Abort + delete an incomplete upload's temp file (cancel / error path).</summary>
    void AbortUpload(uint transferId, bool log, string reason = "")
    {
        UploadState? up;
        lock (_lock) { _uploads.Remove(transferId, out up); }
        if (up is null) return;
        AbortUploadState(up, reason);
        if (log) _log($"FILE upload aborted (transfer {transferId}): {reason} — temp deleted, destination untouched");
    }

    static void AbortUploadState(UploadState up, string reason)
    {
        // The stream is closed before the delete, because it holds the temp file with
        // FileShare.None.
        try { up.Stream.Dispose(); } catch { }
        TryDelete(up.TempPath);
        try { up.Hash.Dispose(); } catch { }
    }

    /// <summary>Idle-timeout sweep: an upload that went quiet for UploadIdleTimeout with no
    /// incoming chunk is aborted (temp deleted, destination untouched) and the peer notified
    /// with an op-7 err.</summary>
    void SweepIdleUploads()
    {
        // The sweep runs every 15 seconds, so an upload is removed between 120 and about 135
        // seconds after its last accepted chunk.
        var cutoff = DateTime.UtcNow - UploadIdleTimeout;
        List<(uint id, UploadState up)> stale;
        lock (_lock)
        {
            // Stale entries are collected and removed under the lock. Closing the files and
            // notifying the peer happen after the lock is released.
            stale = _uploads.Where(kv => kv.Value.LastActivity < cutoff).Select(kv => (kv.Key, kv.Value)).ToList();
            foreach (var x in stale) _uploads.Remove(x.id);
        }
        foreach (var (id, up) in stale)
        {
            AbortUploadState(up, "idle timeout");
            _log($"FILE upload idle-timeout (transfer {id}) — temp deleted, destination untouched");
            // Best-effort notification; can't await on the timer thread.
            _ = SafeSendErr(up.Send, id, "upload idle timeout");
        }
    }

    /// <summary>
    /// Exceptions are swallowed because this runs unobserved from the timer thread.
    /// </summary>
    async Task SafeSendErr(Func<Frame, CancellationToken, Task> send, uint transferId, string message)
    {
        try { await SendErrAsync(transferId, message, send, CancellationToken.None); } catch { }
    }

    /// <summary>
    /// Failures are ignored. A temp file that cannot be deleted is left in place.
    /// </summary>
    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // ---------------------------------------------------------------- download (op 6 + meta/chunk/eof)

    void StartDownload(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        // Linked to the caller's token, so either that token or a peer cancel through _downloads
        // stops the transfer.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_lock)
        {
            // A running download with the same id is cancelled and disposed before the new one
            // takes its place.
            if (_downloads.Remove(hdr.TransferId, out var prev)) { try { prev.Cancel(); } catch { } try { prev.Dispose(); } catch { } }
            _downloads[hdr.TransferId] = cts;
        }
        // CancellationToken.None ensures the task always starts, so its finally block always
        // unregisters and disposes this source.
        _ = Task.Run(async () =>
        {
            try
            {
                await DownloadAsync(hdr, send, cts.Token);
            }
            finally
            {
                // Unregister + dispose on every exit path. Only remove the entry if it still
                // points at THIS cts (a same-id re-begin replaces it).
                lock (_lock)
                {
                    if (_downloads.TryGetValue(hdr.TransferId, out var cur) && ReferenceEquals(cur, cts))
                        _downloads.Remove(hdr.TransferId);
                }
                cts.Dispose();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Sends op 10 with the size, then op-2 chunks with seq counting from 0, then op 3 with the
    /// sha256 and the size. That is the same sequence numbering ChunkAsync expects for uploads.
    /// </summary>
    async Task DownloadAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        try
        {
            var path = MetaString(hdr, "path") ?? throw new InvalidDataException("download missing 'path'");
            string full = Validate(path);
            if (!File.Exists(full)) { await SendErrAsync(hdr.TransferId, "not a file: " + full, send, ct); return; }

            // FileShare.Read allows other readers during the transfer but blocks writers.
            using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is taken when the file is opened, and the eof frame repeats this figure.
            long size = fs.Length;

            // download.meta (op 10) announces the total size up front.
            var metaBytes = JsonSerializer.SerializeToUtf8Bytes(new { size });
            await send(new Frame(FrameType.File, hdr.TransferId, FrameCodec.EncodeFile(OpMeta, hdr.TransferId, metaBytes)), ct);

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[ChunkSize];
            int seq = 0;
            int read;
            // The loop ends on a zero-length read. An empty file therefore sends meta, no chunks,
            // and an eof carrying the hash of empty input.
            while ((read = await fs.ReadAsync(buffer.AsMemory(0, ChunkSize), ct)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                var chunkMeta = JsonSerializer.SerializeToUtf8Bytes(new { seq });
                var frame = FrameCodec.EncodeFile(OpChunk, hdr.TransferId, chunkMeta, buffer.AsSpan(0, read));
                await send(new Frame(FrameType.File, hdr.TransferId, frame), ct);
                seq++;
            }
            // The hash covers exactly the bytes sent in chunks, in order.
            var sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            var eofMeta = JsonSerializer.SerializeToUtf8Bytes(new { sha256 = sha, size });
            await send(new Frame(FrameType.File, hdr.TransferId, FrameCodec.EncodeFile(OpEof, hdr.TransferId, eofMeta)), ct);
            _log($"FILE download complete: {full} ({size} bytes, {seq} chunks)");
        }
        catch (OperationCanceledException) { /* cancelled: stop without eof */ }
        catch (Exception ex) { try { await SendErrAsync(hdr.TransferId, ex.Message, send, CancellationToken.None); } catch { } }
    }

    // ---------------------------------------------------------------- mkdir / delete (op 8/9)

    async Task MkdirAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        // Success sends no reply; only errors are reported. Creating a directory that already
        // exists does not count as an error.
        try
        {
            var path = MetaString(hdr, "path") ?? throw new InvalidDataException("mkdir missing 'path'");
            var full = Validate(path);
            Directory.CreateDirectory(full);
            _log($"FILE mkdir {full}");
        }
        catch (Exception ex) { await SendErrAsync(hdr.TransferId, ex.Message, send, ct); }
    }

    /// <summary>
    /// A directory is deleted with all its contents. A path that is neither a directory nor a file
    /// gets an err, and success sends no reply.
    /// </summary>
    async Task DeleteAsync(FileHeader hdr, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        try
        {
            var path = MetaString(hdr, "path") ?? throw new InvalidDataException("delete missing 'path'");
            var full = Validate(path);
            if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
            else if (File.Exists(full)) File.Delete(full);
            else { await SendErrAsync(hdr.TransferId, "path not found: " + full, send, ct); return; }
            _log($"FILE delete {full}");
        }
        catch (Exception ex) { await SendErrAsync(hdr.TransferId, ex.Message, send, ct); }
    }

    // ---------------------------------------------------------------- helpers

    Task SendErrAsync(uint transferId, string message, Func<Frame, CancellationToken, Task> send, CancellationToken ct)
    {
        // op 7 err: {message}
        _log($"FILE err (transfer {transferId}): {message}");
        // Every error goes out as op 7 with a single message field, which is the same shape
        // AbortFromPeerAsync reads.
        var meta = JsonSerializer.SerializeToUtf8Bytes(new { message });
        var data = FrameCodec.EncodeFile(OpErr, transferId, meta);
        return send(new Frame(FrameType.File, transferId, data), ct);
    }

    /// <summary>Throws <see cref="UnauthorizedAccessException"/> unless <paramref name="input"/>
    /// canonicalizes to a path under an allowed root. Traversal (".." etc.) is removed by
    /// full canonicalization; null bytes / invalid chars make GetFullPath throw.</summary>
    string Validate(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new UnauthorizedAccessException("empty path");
        string full;
        // GetFullPath resolves a relative input against the process's current directory and
        // collapses ".." segments before the root check.
        try { full = Normalize(Path.GetFullPath(input)); }
        catch (Exception ex) { throw new UnauthorizedAccessException("invalid path: " + ex.Message); }
        foreach (var root in _allowedRoots)
        {
            // The separator is appended so that C:\Data2 is not accepted under the root C:\Data. A
            // drive root such as C:\ already ends with one.
            var withSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(withSep, StringComparison.OrdinalIgnoreCase))
                return full;
        }
        throw new UnauthorizedAccessException("path outside allowed roots: " + full);
    }

    /// <summary>
    /// "c:/" becomes "C:\". "C:\Temp\" becomes "C:\Temp". Only three-character drive roots are
    /// uppercased; other paths keep their case and lose trailing separators.
    /// </summary>
    static string Normalize(string p)
    {
        if (p.Length == 3 && p[1] == ':' && (p[2] == '\\' || p[2] == '/'))
            return char.ToUpperInvariant(p[0]) + ":\\";
        return p.TrimEnd('\\', '/');
    }

    /// <summary>
    /// The meta is parsed again on every call. Malformed JSON, an absent key or a non-string value
    /// all give null.
    /// </summary>
    static string? MetaString(FileHeader hdr, string key)
    {
        if (hdr.Meta.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(hdr.Meta.ToArray());
            return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A value of 1.5 fails TryGetInt64, and a quoted "5" is not a Number. Both give null, so
    /// callers treat the field as missing.
    /// </summary>
    static long? MetaLong(FileHeader hdr, string key)
    {
        if (hdr.Meta.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(hdr.Meta.ToArray());
            return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
        }
        catch { return null; }
    }

    static long ToUnixMs(DateTime dt) => new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeMilliseconds();
    static bool SafeIsReady(DriveInfo d) { try { return d.IsReady; } catch { return false; } }
    /// <summary>
    /// An unreadable timestamp falls back to the Unix epoch, which ToUnixMs turns into an mtime of
    /// 0.
    /// </summary>
    static DateTime SafeWriteTime(FileSystemInfo i) { try { return i.LastWriteTimeUtc; } catch { return DateTime.UnixEpoch; } }
    static long SafeLength(FileInfo f) { try { return f.Length; } catch { return 0; } }
    static IEnumerable<T> SafeEnumerate<T>(Func<T[]> get) { try { return get(); } catch { return Array.Empty<T>(); } }

    /// <summary>
    /// The timer is disposed first so no further sweeps are scheduled. Uploads are aborted under
    /// the lock. Downloads are only cancelled, because each download task disposes its own source
    /// when it exits.
    /// </summary>
    public void Dispose()
    {
        try { _idleSweeper.Dispose(); } catch { }
        lock (_lock)
        {
            // Abort all uploads and cancel all downloads.
            foreach (var up in _uploads.Values) AbortUploadState(up, "service disposing");
            _uploads.Clear();
            foreach (var cts in _downloads.Values) { try { cts.Cancel(); } catch { } }
            _downloads.Clear();
        }
    }
}
