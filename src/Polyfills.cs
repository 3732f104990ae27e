using System.Diagnostics;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

// net48 lacks these newer BCL members, and the Polyfill package does not give them (or, for
// Environment.ProcessPath, names the mono binary under Mono): they are supplied here.
namespace RemoteDesk.Agent
{
    internal static class AgentPolyfills
    {
        private static readonly int CurrentProcessId = Process.GetCurrentProcess().Id;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern void SetLastError(int error);

        extension(Environment)
        {
            /// <summary>The agent's own exe (the entry assembly), also when Mono hosts it.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

            public static int ProcessId => CurrentProcessId;

            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(DateTime)
        {
            public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        extension(Marshal)
        {
            /// <summary>Stores the error as the last P/Invoke's: a SetLastError P/Invoke of SetLastError (Windows only).</summary>
            public static void SetLastPInvokeError(int error)
            {
                if (OperatingSystem.IsWindows()) SetLastError(error);
            }

            public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
        }

        extension(Array)
        {
            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
        }

        extension(string s)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                var sb = new System.Text.StringBuilder();
                int start = 0, at;
                while ((at = s.IndexOf(oldValue, start, comparison)) >= 0)
                {
                    sb.Append(s, start, at - start).Append(newValue);
                    start = at + oldValue.Length;
                }
                return sb.Append(s, start, s.Length - start).ToString();
            }
        }

        extension(nint value)
        {
            public long ToInt64() => value;
        }

        extension(IncrementalHash hash)
        {
            public void AppendData(ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());
        }

        extension(HashAlgorithm hash)
        {
            public Task<byte[]> ComputeHashAsync(Stream stream) => Task.Run(() => hash.ComputeHash(stream));
        }

        extension(WebSocket ws)
        {
            public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken ct) =>
                ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
        }

        extension(ClientWebSocketOptions options)
        {
            /// <summary>net48's ClientWebSocket validates through the process-wide ServicePointManager callback.</summary>
            public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback
            {
                get => System.Net.ServicePointManager.ServerCertificateValidationCallback;
                set => System.Net.ServicePointManager.ServerCertificateValidationCallback = value;
            }
        }
    }
}

namespace System.Threading
{
    /// <summary>A timer whose ticks are awaited; at most one missed tick is buffered.</summary>
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly Timer _timer;
        private readonly SemaphoreSlim _ticks = new(0, 1);
        private volatile bool _disposed;

        public PeriodicTimer(TimeSpan period) => _timer = new Timer(_ => Tick(), null, period, period);

        private void Tick()
        {
            try { if (_ticks.CurrentCount == 0) _ticks.Release(); }
            catch (SemaphoreFullException) { }
            catch (ObjectDisposedException) { }
        }

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken ct = default)
        {
            if (_disposed) return false;
            await _ticks.WaitAsync(ct).ConfigureAwait(false);
            return !_disposed;
        }

        public void Dispose()
        {
            _disposed = true;
            _timer.Dispose();
            Tick();
        }
    }
}
