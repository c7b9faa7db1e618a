/*
 * Moves product and map images over a shared TCP connection by sending FILE commands and waiting
 * for replies that carry the same request code. Each method subscribes a local handler to
 * PacketReceived before sending, completes a TaskCompletionSource from the matching reply, and
 * races it against a timeout. Downloads take two phases: a metadata reply gives the file name and
 * size, then BeginFileReceive is armed, an FR request is sent, and FileReceiveCompleted signals
 * that the temp file is finished. Handlers are always unsubscribed in finally blocks.
 */
using System.IO;

namespace Alvolio.ERP.Services;

/// <summary>
/// Product (SANG) and map (MAP) image transfer over the TCP file channel.
///
/// Wire protocol:
///  upload   F · SANG · fname · size · scode · gu → FR response, then binary chunks
///  download R · SANG · scode · gu               → F [SANG, fname, size, ...], then FR request and file stream
///  delete   D · SANG · scode · gu               → D or E response
/// </summary>
public sealed class FileService : IFileService
{
    private const int TimeoutMs = 30000;

    private readonly TcpClientService _tcp;

    public FileService(TcpClientService tcp)
    {
        _tcp = tcp;
    }

    /// <summary>
    /// Request code that ties replies to their request: the first 8 hex digits of a new GUID, so
    /// concurrent requests on the shared connection can be told apart.
    /// </summary>
    private static string NewRc()
    {
        return Guid.NewGuid().ToString("N")[..8];
    }

    /// <summary>SANG image download — returns bytes, or null on timeout or error.</summary>
    public async Task<byte[]?> DownloadSangImageAsync(int scode, string gu, CancellationToken ct = default)
    {
        var rc = NewRc();
        // RunContinuationsAsynchronously stops the awaiting code from running inline on the thread
        // that raises PacketReceived.
        var tcs1 = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(string plain)
        {
            var parts = plain.Split('\u0011');
            if (parts.Length < 4 || parts[0] != "FILE") return;
            if (parts[1] != rc) return;
            var (op, args) = ParseFileResponse(parts);
            if (op == "F" && args.Length >= 4 && args[0] == "SANG")
            {
                // For an F reply the args are SANG, file name, size and at least one more field.
                // An E reply yields an empty array, which later makes the method return null.
                tcs1.TrySetResult(args);
            }
            else if (op == "E")
            {
                tcs1.TrySetResult(Array.Empty<string>());
            }
        }

        _tcp.PacketReceived += Handler;
        try
        {
            await _tcp.SendAsync($"FILE\u0011{rc}\u0011R\u0011SANG\u0011{scode}\u0011{gu}");
            // If the delay wins, by timeout or because ct was cancelled, the method returns null
            // instead of throwing.
            var done = await Task.WhenAny(tcs1.Task, Task.Delay(TimeoutMs, ct));
            if (done != tcs1.Task) return null;

            var args = await tcs1.Task;
            if (args.Length == 0) return null;

            string fname = args[1];
            long size = Calriren.CalrirenInt(args[2]);

            var tempPath = Path.Combine(Path.GetTempPath(), $"calriren_{Guid.NewGuid():N}.tmp");
            var tcs2 = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void FileHandler(string fn, string sp)
            {
                if (sp == tempPath) tcs2.TrySetResult(true);
            }

            _tcp.FileReceiveCompleted += FileHandler;
            try
            {
                // Receive is armed before FR is sent so the stream that follows the request lands
                // in the temp file. Completion is recognised by matching the temp path.
                _tcp.BeginFileReceive(tempPath, size);
                await _tcp.SendAsync($"FILE\u0011{rc}\u0011FR\u0011{fname}\u0011{size}");
                var done2 = await Task.WhenAny(tcs2.Task, Task.Delay(TimeoutMs, ct));
                if (done2 != tcs2.Task) return null;
                return await File.ReadAllBytesAsync(tempPath, ct);
            }
            finally
            {
                _tcp.FileReceiveCompleted -= FileHandler;
                // The temp file is removed whether the read succeeded, timed out or threw.
                // Deletion errors are swallowed.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best-effort */ }
            }
        }
        finally { _tcp.PacketReceived -= Handler; }
    }

    /// <summary>SANG image upload: announces the file, waits for the FR response, then streams the bytes.</summary>
    public async Task UploadSangImageAsync(int scode, string gu, byte[] imageBytes, CancellationToken ct = default)
    {
        // The file name is s, then the code padded to five digits, then an underscore and the
        // lowercased gu: scode 42 with gu A gives s00042_a.jpg.
        string fname = $"s{scode:D5}_{gu.ToLower()}.jpg";
        var rc = NewRc();
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(string plain)
        {
            var parts = plain.Split('\u0011');
            if (parts.Length < 2 || parts[0] != "FILE") return;
            if (parts[1] != rc) return;
            var (op, _) = ParseFileResponse(parts);
            if (op == "FR") tcs.TrySetResult(true);
        }

        _tcp.PacketReceived += Handler;
        try
        {
            await _tcp.SendAsync($"FILE\u0011{rc}\u0011F\u0011SANG\u0011{fname}\u0011{imageBytes.Length}\u0011{scode}\u0011{gu}");

            var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeoutMs, ct));
            // Timeout and cancellation both surface as TimeoutException, and no bytes are sent.
            if (done != tcs.Task) throw new TimeoutException("파일 수신 대기 응답 없음");

            // Bytes go out in 10240-byte chunks after FR: 25000 bytes are sent as 10240, 10240 and
            // 4520. An empty array sends nothing.
            for (int offset = 0; offset < imageBytes.Length; offset += 10240)
            {
                int chunkSize = Math.Min(10240, imageBytes.Length - offset);
                await _tcp.SendBytesAsync(imageBytes, offset, chunkSize);
            }
        }
        finally { _tcp.PacketReceived -= Handler; }
    }

    /// <summary>SANG delete.</summary>
    public async Task DeleteSangImageAsync(int scode, string gu, CancellationToken ct = default)
    {
        var rc = NewRc();
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(string plain)
        {
            var parts = plain.Split('\u0011');
            if (parts.Length < 2 || parts[0] != "FILE") return;
            if (parts[1] != rc) return;
            var (op, _) = ParseFileResponse(parts);
            if (op == "D" || op == "E") tcs.TrySetResult(true);
        }

        _tcp.PacketReceived += Handler;
        try
        {
            await _tcp.SendAsync($"FILE\u0011{rc}\u0011D\u0011SANG\u0011{scode}\u0011{gu}");
            // The reply is awaited for at most 10 seconds and its outcome is not reported, so the
            // method returns normally on D, on E or on timeout.
            await Task.WhenAny(tcs.Task, Task.Delay(10000, ct));  // best-effort
        }
        finally { _tcp.PacketReceived -= Handler; }
    }

    /// <summary>Map image download — returns bytes, or null on timeout or error.</summary>
    public async Task<byte[]?> DownloadMapImageAsync(int mcode, CancellationToken ct = default)
    {
        var rc = NewRc();
        var tcs1 = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        void Handler(string plain)
        {
            var parts = plain.Split('\u0011');
            if (parts.Length < 4 || parts[0] != "FILE") return;
            if (parts[1] != rc) return;
            var (op, args) = ParseFileResponse(parts);
            if (op == "F" && args.Length >= 4 && args[0] == "MAP")
                tcs1.TrySetResult(args);
            else if (op == "E") tcs1.TrySetResult(Array.Empty<string>());
        }

        _tcp.PacketReceived += Handler;
        try
        {
            // Map requests pad mcode to two digits, so 7 becomes 07, and leave the last field
            // empty.
            await _tcp.SendAsync($"FILE\u0011{rc}\u0011R\u0011MAP\u0011{mcode:D2}\u0011\u0011");
            var done = await Task.WhenAny(tcs1.Task, Task.Delay(TimeoutMs, ct));
            if (done != tcs1.Task) return null;

            var args = await tcs1.Task;
            if (args.Length == 0) return null;

            string fname = args[1];
            long size = Calriren.CalrirenInt(args[2]);

            var tempPath = Path.Combine(Path.GetTempPath(), $"calriren_{Guid.NewGuid():N}.tmp");
            var tcs2 = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void FileHandler(string fn, string sp)
            {
                if (sp == tempPath) tcs2.TrySetResult(true);
            }

            _tcp.FileReceiveCompleted += FileHandler;
            try
            {
                _tcp.BeginFileReceive(tempPath, size);
                await _tcp.SendAsync($"FILE\u0011{rc}\u0011FR\u0011{fname}\u0011{size}");
                var done2 = await Task.WhenAny(tcs2.Task, Task.Delay(TimeoutMs, ct));
                if (done2 != tcs2.Task) return null;
                return await File.ReadAllBytesAsync(tempPath, ct);
            }
            finally
            {
                _tcp.FileReceiveCompleted -= FileHandler;
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best-effort */ }
            }
        }
        finally { _tcp.PacketReceived -= Handler; }
    }

    /// <summary>ParseFileResponse — op at parts[2], else at parts[1]; the args follow the op.</summary>
    private static (string Op, string[] Args) ParseFileResponse(string[] parts)
    {
        // Example: FILE, rc, F, SANG, x.jpg, 1234, 0 gives op F and args SANG, x.jpg, 1234, 0. An
        // op not in this list yields an empty op, which no handler accepts, so the caller waits
        // until timeout.
        string[] ops = ["R", "E", "F", "FR", "FW", "D"];
        if (parts.Length > 2 && Array.IndexOf(ops, parts[2]) >= 0)
        {
            return (parts[2], parts.Length > 3 ? parts[3..] : []);
        }
        if (parts.Length > 1 && Array.IndexOf(ops, parts[1]) >= 0)
        {
            return (parts[1], parts.Length > 2 ? parts[2..] : []);
        }
        return ("", []);
    }
}
