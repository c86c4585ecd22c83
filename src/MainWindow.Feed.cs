/*
 * Captures audio from one WASAPI source, reduces it to mono 16-bit chunks and streams them over a
 * WebSocket to the captions service, passing what comes back to the owner. OnData runs on the
 * capture thread and queues each full chunk with its RMS level into a bounded channel.
 * SendLoopAsync reads that channel and holds a line open only while recent chunks were loud
 * enough, closing it on a quiet spell, a language change or a broken socket. Each opened socket
 * gets its own ReceiveLoopAsync, which rebuilds text messages for OnProviderMessage. Start must
 * come before StopAsync, which completes the channel so the send loop ends and closes the line.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AlnoLio;

public partial class MainWindow
{
    // The captions provider's line: 16 kHz mono s16le audio in 100 ms binary frames goes in,
    // JSON text frames {"text":"...","final":true|false} (or {"error":"..."}) come back.
    const string CaptionsStream = "wss://api.captions.example/api/browser/listen/stream";

    internal sealed partial class Feed
    {
        private const double Quiet = 0.01;                                   // RMS below this is silence
        private static readonly TimeSpan KeepOpen = TimeSpan.FromSeconds(10); // the line stays open through pauses
        /// <summary>
        /// Holds at most 50 chunks; when the sender falls behind the oldest audio is dropped, so
        /// TryWrite never blocks the capture thread.
        /// </summary>
        private readonly Channel<(byte[] pcm, double level)> _audio =
            Channel.CreateBounded<(byte[], double)>(new BoundedChannelOptions(50) { FullMode = BoundedChannelFullMode.DropOldest });
        /// <summary>
        /// Collects output samples across capture callbacks until a whole chunk is ready; only
        /// OnData touches it.
        /// </summary>
        private readonly MemoryStream _pending = new();
        /// <summary>
        /// Set by Reconnect on another thread and read by the send loop.
        /// </summary>
        private volatile bool _renew;

        public string Language { get; set; } = "en";

        public Feed(CallListener owner, string who, WasapiCapture capture)
        {
            _owner = owner; Who = who; _capture = capture;
            _capture.DataAvailable += OnData;
        }

        public void Start(CancellationToken ct)
        {
            _capture.StartRecording();
            _sender = Task.Run(() => SendLoopAsync(ct));
        }

        public async Task StopAsync()
        {
            // A failure here is ignored so the channel is still completed and the capture
            // disposed.
            try { _capture.StopRecording(); } catch { }
            // Completing the writer ends ReadAllAsync once the queue drains, so the send loop
            // reaches its final CloseLineAsync.
            _audio.Writer.TryComplete();
            try { if (_sender != null) await _sender; } catch { }
            _capture.Dispose();
        }

        // A new language needs a new line: the send loop closes this one and opens a fresh one
        public void Reconnect() => _renew = true;

        // Audio thread: down to 16 kHz mono 16-bit, cut into 100 ms chunks with their level
        private void OnData(object? sender, WaveInEventArgs e)
        {
            var f = _capture.WaveFormat;
            int bytes = f.BitsPerSample / 8, ch = f.Channels, frame = bytes * ch;
            // Extensible formats with 4-byte samples are read as floats, not 32-bit integers.
            bool isFloat = f.Encoding == WaveFormatEncoding.IeeeFloat || (f.Encoding == WaveFormatEncoding.Extensible && bytes == 4);
            for (int i = 0; i + frame <= e.BytesRecorded; i += frame)
            {
                // Phase accumulator: with an input rate three times OutRate, _phase reaches the
                // input rate on every third frame, so one frame in three is kept.
                _phase += OutRate;
                if (_phase < f.SampleRate) continue;   // this input frame falls between output samples
                _phase -= f.SampleRate;
                double m = 0;
                for (int c = 0; c < ch; c++)
                {
                    int at = i + c * bytes;
                    // 24-bit samples are shifted into the top three bytes of an int so the sign
                    // carries, then scaled by 2^31.
                    m += isFloat ? BitConverter.ToSingle(e.Buffer, at)
                        : bytes == 2 ? BitConverter.ToInt16(e.Buffer, at) / 32768.0
                        : bytes == 3 ? (e.Buffer[at] << 8 | e.Buffer[at + 1] << 16 | e.Buffer[at + 2] << 24) / 2147483648.0
                        : BitConverter.ToInt32(e.Buffer, at) / 2147483648.0;
                }
                // Channels are averaged; the clamp keeps float input beyond ±1 from wrapping when
                // cast to short.
                m = Math.Clamp(m / ch, -1, 1);
                _sum += m * m; _n++;
                short s = (short)(m * 32767);
                _pending.WriteByte((byte)s); _pending.WriteByte((byte)(s >> 8));
                // The level sent with a chunk is the RMS of the samples since the last chunk.
                if (_pending.Length < ChunkBytes) continue;
                _audio.Writer.TryWrite((_pending.ToArray(), Math.Sqrt(_sum / _n)));
                _pending.SetLength(0); _sum = 0; _n = 0;
            }
        }

        // Opens the line while someone speaks, closes it after a quiet spell, so only speech is paid for
        private async Task SendLoopAsync(CancellationToken ct)
        {
            // MinValue means nothing counts as speech until a chunk rises above Quiet.
            DateTime heard = DateTime.MinValue;
            try
            {
                await foreach (var (pcm, level) in _audio.Reader.ReadAllAsync(ct))
                {
                    DateTime now = DateTime.UtcNow;
                    if (level > Quiet) heard = now;
                    // A loud chunk at time t keeps the line wanted until t + 10 s, even if every
                    // chunk after it is quiet.
                    bool speaking = now - heard < KeepOpen;
                    if (_ws != null && (_renew || !speaking || _ws.State != WebSocketState.Open)) await CloseLineAsync();
                    if (!speaking) continue;
                    // During back-off or a failed open the chunk is dropped, not held for later.
                    if (_ws == null && (now < _nextTry || !await OpenLineAsync(ct))) continue;
                    try { await _ws!.SendAsync(pcm, WebSocketMessageType.Binary, true, ct); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { await CloseLineAsync(); Failed("the connection dropped: " + ex.Message); }
                }
            }
            catch (OperationCanceledException) { }
            await CloseLineAsync();
        }

        private async Task<bool> OpenLineAsync(CancellationToken ct)
        {
            // Cleared before connecting, so a Reconnect that arrives mid-connect still forces
            // another line.
            _renew = false;
            string? pass = await _owner.GetPassAsync(ct);   // reports its own trouble on the status line
            // A missing pass counts toward back-off but logs nothing, since GetPassAsync has
            // reported it.
            if (pass == null) { Failed(null); return false; }
            var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(new Uri($"{CaptionsStream}?token={Uri.EscapeDataString(pass)}&lang={Uri.EscapeDataString(Language)}&rate={OutRate}"), ct);
            }
            catch (OperationCanceledException) { ws.Dispose(); throw; }
            catch (Exception ex) { ws.Dispose(); Failed("can't connect: " + ex.Message); return false; }
            // A success resets the back-off; _lineSince starts the time counted in CloseLineAsync.
            _ws = ws; _fails = 0; _lineSince = DateTime.UtcNow;
            // Not awaited: the loop ends on its own when this socket closes or is disposed.
            _ = ReceiveLoopAsync(ws);
            return true;
        }

        // Back off 4 s, 8 s ... up to a minute between tries
        private void Failed(string? why)
        {
            _fails++;
            // 2 << fails gives 4 s, 8 s, 16 s, 32 s, then 64 s capped at 60 s, and it stays there.
            _nextTry = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Min(60, 2 << Math.Min(_fails, 5)));
            if (why != null)
            {
                LogError($"Call captions ({Who}): {why}");
                _owner.Status("Captions: the connection dropped. Trying again...");
            }
        }

        // The listening time of the line is counted when it closes
        private async Task CloseLineAsync()
        {
            var ws = _ws;
            if (ws == null) return;
            // Cleared before any await, so a second call finds nothing to close and counts no time
            // twice.
            _ws = null;
            _owner.AddSeconds((DateTime.UtcNow - _lineSince).TotalSeconds);
            try
            {
                // The close handshake gets three seconds; the socket is disposed either way.
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                if (ws.State == WebSocketState.Open)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", wait.Token);
            }
            catch { }
            ws.Dispose();
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws)
        {
            var buf = new byte[8192];
            var msg = new MemoryStream();
            try
            {
                // CloseSent still receives, so captions sent after our close can arrive.
                while (ws.State is WebSocketState.Open or WebSocketState.CloseSent)
                {
                    var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    // Fragments are gathered until the end of the message, then decoded as one
                    // UTF-8 string.
                    if (!r.EndOfMessage) continue;
                    if (r.MessageType == WebSocketMessageType.Text) OnProviderMessage(Encoding.UTF8.GetString(msg.ToArray()));
                    msg.SetLength(0);
                }
            }
            catch { }   // a closed or dropped line: the send loop opens a new one when needed
        }

        private void OnProviderMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A caption is final only when "final" is JSON true; a missing or other value
                // marks it interim.
                if (root.TryGetProperty("text", out var t))
                    _owner.Caption(Who, t.GetString() ?? "", root.TryGetProperty("final", out var fin) && fin.ValueKind == JsonValueKind.True);
                else if (root.TryGetProperty("error", out var er))
                    _owner.Status("Captions: " + er.GetString());
            }
            catch (JsonException) { }
        }
    }
}
