/*
 * Supplies the audio cue players and the UDP listener that feeds forwarded telemetry to the replay
 * capture analyzer. SilentBeepPlayer drops every cue, and SwitchableBeepPlayer passes each Play on
 * to whichever player it currently holds. ForwardedUdpSource binds a socket under a lock, then
 * runs a background thread that receives datagrams, decodes them into frames for the analyzer and
 * ticks the analyzer about every 100 ms. The thread stops itself after 5 s without an active
 * UdpForward session. Stop and the thread's exit both clear the shared socket and running state
 * under the same lock, matching socket references so that a stale thread cannot clear a newer
 * session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SyvoNor.Core;
using Cue = SyvoNor.Core.Cue;
using NAudio.Wave;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Silent <see cref="IBeepPlayer"/> used until a real output is available.
    /// </summary>
    public sealed class SilentBeepPlayer : IBeepPlayer
    {
        public void Play(Cue cue) { }
    }

    /// <summary>
    /// Replaceable player handed to modules at construction. Swap retires the previous output;
    /// Dispose releases the current one when the plugin closes.
    /// </summary>
    public sealed class SwitchableBeepPlayer : IBeepPlayer, IDisposable
    {
        /// <summary>
        /// Volatile so that Play on another thread sees the latest swapped player without locking;
        /// it starts silent so Play never has a null target.
        /// </summary>
        private volatile IBeepPlayer _inner = new SilentBeepPlayer();

        public IBeepPlayer Inner => _inner;

        /// <summary>
        /// A null argument becomes a silent player, so _inner is never null. The new player is
        /// published before the old one is disposed.
        /// </summary>
        public void Swap(IBeepPlayer next)
        {
            var old = _inner;
            _inner = next ?? new SilentBeepPlayer();
            (old as IDisposable)?.Dispose();
        }

        public void Play(Cue cue) => _inner.Play(cue);

        /// <summary>
        /// Only the current player is released here; each earlier player was already disposed by
        /// the Swap that replaced it.
        /// </summary>
        public void Dispose() => (_inner as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Feeds the embedded analyzer from telemetry datagrams the game forwards over UDP to the
    /// configured local port.
    /// </summary>
    public sealed class ForwardedUdpSource : IDisposable
    {
        /// <summary>
        /// Passed to OpenForwardSocket as the receive timeout, so the loop wakes at least every 250
        /// ms even without traffic, and ticks, idle accounting and the _running check still happen.
        /// </summary>
        private const int ReceiveTimeoutMs = 250;
        private const double TickPeriodMs = 100.0;
        // Stop the listener after this long without an active forwarded capture session.
        private const double IdleStopMs = 5000.0;

        private readonly ReplayCaptureAnalyzer _analyzer;
        private readonly Func<bool> _gameRunning;
        private readonly CoachLog _log;
        private System.Net.Sockets.Socket _socket;
        private System.Threading.Thread _thread;
        private volatile bool _running;
        private volatile int _port;
        private long _datagrams;
        private long _decodeFailures;
        /// <summary>
        /// Guards the _socket and _running transitions between Start, Stop and the listener
        /// thread's exit.
        /// </summary>
        private readonly object _gate = new object();

        public ForwardedUdpSource(ReplayCaptureAnalyzer analyzer, Func<bool> gameRunning, CoachLog log)
        {
            _analyzer = analyzer ?? throw new ArgumentNullException(nameof(analyzer));
            // A null callback means the game is always reported as running.
            _gameRunning = gameRunning ?? (() => true);
            _log = log ?? CoachLog.Null;
        }

        public bool IsRunning => _running;
        public int Port => _port;
        public long Datagrams => System.Threading.Interlocked.Read(ref _datagrams);
        public long DecodeFailures => System.Threading.Interlocked.Read(ref _decodeFailures);

        /// <summary>Bind before handing the port to the game: losing this race is the collision case.</summary>
        public bool Start(int port, out string reason)
        {
            lock (_gate)
            {
                // If already running, this returns success without rebinding, even when a
                // different port is requested; Port keeps the old value.
                if (_running) { reason = null; return true; }
                var socket = ReplayCaptureAnalyzer.OpenForwardSocket(port, ReceiveTimeoutMs, out reason);
                if (socket == null)
                {
                    _log.Warn(reason);
                    return false;
                }
                _socket = socket;
                _port = port;
                _running = true;
                // The thread captures its own socket, so Run keeps using that socket even after
                // _socket is replaced or cleared.
                _thread = new System.Threading.Thread(() => Run(socket))
                {
                    IsBackground = true,
                    Name = "SyvoNor.UdpForward",
                };
                _thread.Start();
                _log.Info("replay capture listening on 127.0.0.1:"
                          + port.ToString(System.Globalization.CultureInfo.InvariantCulture));
                reason = null;
                return true;
            }
        }

        public void Stop()
        {
            System.Net.Sockets.Socket socket;
            lock (_gate)
            {
                // Only the first Stop acts; the socket is taken under the lock but closed outside
                // it.
                if (!_running) return;
                _running = false;
                socket = _socket;
                _socket = null;
            }
            // Closing makes the blocked ReceiveFrom fail, and Run then leaves its loop without a
            // warning because _running is already false.
            try { socket?.Close(); } catch (Exception) { }
            _log.Info("replay capture listener stopped");
        }

        public void Dispose()
        {
            // The thread is read before Stop and joined for up to 1 s. The join is skipped when
            // Dispose runs on the listener thread itself, which would otherwise wait on itself.
            var thread = _thread;
            Stop();
            if (thread != null && thread != System.Threading.Thread.CurrentThread)
                thread.Join(1000);
        }

        private void Run(System.Net.Sockets.Socket socket)
        {
            var decoder = new Gt7PacketDecoder();
            var buffer = new byte[2048];
            System.Net.EndPoint remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Negative infinity makes the first pass tick at once. A NaN silentSince means the
            // idle clock is not running.
            double lastTick = double.NegativeInfinity;
            double silentSince = double.NaN;
            TelemetryFrame frame = default(TelemetryFrame);
            try
            {
                while (_running)
                {
                    int received = 0;
                    try
                    {
                        received = socket.ReceiveFrom(buffer, ref remote);
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        // A timeout leaves received at 0 and falls through to the tick and idle
                        // checks, so a quiet port still advances them.
                        if (ex.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut
                            || ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset)
                        {
                            // "Port unreachable" after a previous send arrives as ConnectionReset on
                            // Windows — ignore it and keep listening until disabled.
                        }
                        else
                        {
                            // The warning is skipped when Stop caused the error by closing the
                            // socket.
                            if (_running) _log.Warn("replay capture listener error " + ex.SocketErrorCode);
                            break;
                        }
                    }
                    catch (ObjectDisposedException) { break; }

                    double now = clock.Elapsed.TotalMilliseconds;
                    if (received > 0)
                    {
                        System.Threading.Interlocked.Increment(ref _datagrams);
                        if (decoder.TryDecode(buffer, received, now, ref frame))
                            _analyzer.OnForwardedFrame(ref frame);
                        else
                            System.Threading.Interlocked.Increment(ref _decodeFailures);
                    }

                    // Ticks depend on elapsed time, not on datagram count. At 60 datagrams per
                    // second a tick comes about every 100 ms; with no traffic, the 250 ms timeouts
                    // space the ticks about 250 ms apart.
                    if (now - lastTick >= TickPeriodMs)
                    {
                        lastTick = now;
                        _analyzer.TickForwarded(_gameRunning());
                    }

                    // Idle accounting follows the analyzer: the clock runs whenever no forwarded
                    // capture session is armed and active.
                    if (_analyzer.ArmedSource == ReplayCaptureSource.UdpForward
                        && ReplayCaptureSession.IsActive(_analyzer.State))
                    {
                        // Example: the session ends at now = 10,000 ms, so silentSince becomes
                        // 10,000, and the loop breaks on the first pass where now is 15,000 or
                        // more.
                        silentSince = double.NaN;
                    }
                    else if (double.IsNaN(silentSince))
                    {
                        silentSince = now;
                    }
                    else if (now - silentSince >= IdleStopMs)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("replay capture listener failed: " + ex.Message);
            }
            lock (_gate)
            {
                // State is cleared only if _socket is still this thread's socket. After Stop it is
                // null, and after Stop then Start it is a newer socket, so neither case is
                // touched.
                if (ReferenceEquals(_socket, socket))
                {
                    _running = false;
                    _socket = null;
                }
            }
            // The socket is closed on every exit path; a repeat close after Stop throws nothing
            // that escapes.
            try { socket.Close(); } catch (Exception) { }
        }
    }
}
