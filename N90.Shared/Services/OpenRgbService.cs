/*
 * Runs the "sync" lighting mode through OpenRGB's SDK server (TCP, protocol version 0).
 * InitializeAsync first connects to an OpenRGB that the user already runs on 127.0.0.1:6742
 * (external mode: its colour is read, never written). When none answers and the embedded one is
 * not disabled, it starts the bundled OpenRGB from the OpenRGB folder beside the executable in
 * server mode on its own port and connects to it (embedded mode: the user's colour is written to
 * every LED). With embedded disabled and no external OpenRGB it stays unconnected and waits for
 * TryReconnectAsync. A connection that drops counts as not connected until the next
 * initialisation or reconnect. Status texts come from LanguageService.GetString.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace N90.Shared.Services
{
    public class OpenRgbService : IDisposable
    {
        /// <summary>
        /// The port OpenRGB's SDK server uses by default, where a copy the user runs is looked for.
        /// </summary>
        private const string Host = "127.0.0.1";
        private const int ExternalPort = 6742;
        /// <summary>
        /// The bundled copy gets its own port, so the probe on ExternalPort does not reach it.
        /// </summary>
        private const int EmbeddedPort = 6743;
        /// <summary>
        /// Limits only the TCP connect of one attempt; the replies that follow are bounded by
        /// RequestAsync's own 5 s.
        /// </summary>
        private const int ConnectTimeoutMs = 1000;
        /// <summary>
        /// Total time ConnectEmbeddedAsync keeps retrying while the bundled server starts; an
        /// attempt begun just before it runs out can still take up to ConnectTimeoutMs more.
        /// </summary>
        private const int EmbeddedStartTimeoutMs = 15000;

        /// <summary>
        /// Packet ids of the OpenRGB SDK protocol, written to bytes 8-11 of each packet header.
        /// </summary>
        private const uint RequestControllerCount = 0;
        private const uint RequestControllerData = 1;
        private const uint SetClientName = 50;
        private const uint UpdateLeds = 1050;
        private const uint SetCustomMode = 1100;

        /// <summary>
        /// _initLock keeps InitializeAsync and TryReconnectAsync from running at once. _ioLock is
        /// taken inside them by ConnectAsync, and elsewhere by Exchange and Dispose, so the socket
        /// carries one request and its reply at a time.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new(1, 1);
        private readonly SemaphoreSlim _ioLock = new(1, 1);
        private TcpClient? _client;
        private NetworkStream? _stream;
        private Process? _embeddedProcess;
        /// <summary>
        /// LED count of each controller, read when the connection is made.
        /// </summary>
        private int[] _ledCounts = Array.Empty<int>();
        /// <summary>
        /// Black (0, 0, 0) until SetColorAsync stores a colour or GetSyncColorAsync reads one.
        /// </summary>
        private (byte R, byte G, byte B) _lastColor;

        /// <summary>
        /// Raised with (IsConnected, CurrentStatusMessage, CurrentStatusDetailMessage) whenever
        /// one of them changes.
        /// </summary>
        public event Action<bool, string, string>? StatusChanged;

        public bool IsConnected { get; private set; }
        public bool IsExternalMode { get; private set; }
        public bool DisableEmbeddedOpenRgb { get; private set; }
        /// <summary>
        /// True after a failed initialise with the embedded copy disabled, or after Exchange drops
        /// the connection; cleared by InitializeAsync and by a successful TryReconnectAsync.
        /// </summary>
        public bool IsPendingExternalRetry { get; private set; }
        public string CurrentStatusMessage { get; private set; } = string.Empty;
        public string CurrentStatusDetailMessage { get; private set; } = string.Empty;

        public async Task<bool> InitializeAsync()
        {
            await _initLock.WaitAsync();
            try
            {
                // Marks the service as not connected first, so GetSyncColorAsync and SetColorAsync
                // only use _lastColor while detection runs.
                SetStatus(false, "OpenRgbDetecting");
                IsExternalMode = false;
                IsPendingExternalRetry = false;

                // ConnectAsync closes any current connection before it tries, so a reinitialise
                // drops the old one, embedded or external, whatever the outcome.
                if (await ConnectAsync(ExternalPort))
                {
                    // A bundled copy left from an earlier initialise is ended, since nothing talks
                    // to it once the external one answers.
                    StopEmbedded();
                    IsExternalMode = true;
                    SetStatus(true, "OpenRgbConnectedExternal");
                    return true;
                }

                if (DisableEmbeddedOpenRgb)
                {
                    StopEmbedded();
                    // From here only an external OpenRGB, found by TryReconnectAsync or a later
                    // initialise, can connect.
                    IsPendingExternalRetry = true;
                    SetStatus(false, "OpenRgbNotConnected");
                    return false;
                }

                // StartEmbedded reports true for a bundled process still running, so a
                // reinitialise reuses it rather than starting a second one. No colour is written
                // on connecting; _lastColor reaches the LEDs with the next SetColorAsync.
                if (StartEmbedded() && await ConnectEmbeddedAsync())
                {
                    SetStatus(true, "OpenRgbConnectedEmbedded");
                    return true;
                }

                SetStatus(false, "OpenRgbNotConnected");
                return false;
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// Tries the external OpenRGB again; true when connected afterwards.
        /// </summary>
        public async Task<bool> TryReconnectAsync()
        {
            await _initLock.WaitAsync();
            try
            {
                // True in either mode without probing. Only the external port is tried here, so a
                // lost embedded connection comes back only through InitializeAsync.
                if (IsConnected) return true;
                if (!await ConnectAsync(ExternalPort)) return false;
                // A bundled copy still running after a lost embedded connection is ended once the
                // external one answers.
                StopEmbedded();
                IsExternalMode = true;
                IsPendingExternalRetry = false;
                SetStatus(true, "OpenRgbConnectedExternal");
                return true;
            }
            finally
            {
                _initLock.Release();
            }
        }

        public async Task<bool> SetEmbeddedOpenRgbDisabledAsync(bool disabled)
        {
            DisableEmbeddedOpenRgb = disabled;
            return await InitializeAsync();
        }

        /// <summary>
        /// Not awaited, and only when the flag changes.
        /// </summary>
        public void SetEmbeddedOpenRgbDisabled(bool disabled)
        {
            if (disabled == DisableEmbeddedOpenRgb) return;
            // The task is discarded, so the caller does not wait for the reinitialise; its outcome
            // shows only through StatusChanged and the properties.
            _ = SetEmbeddedOpenRgbDisabledAsync(disabled);
        }

        /// <summary>
        /// In external mode the colour OpenRGB shows (the first LED of the first controller); else
        /// the colour last set.
        /// </summary>
        public async Task<(byte R, byte G, byte B)> GetSyncColorAsync()
        {
            if (!IsConnected || !IsExternalMode) return _lastColor;
            var colors = await Exchange(async () =>
            {
                // The count is requested on each call, so a server with no controllers gives null
                // and the last colour is kept.
                if (await ReadControllerCountAsync() == 0) return null;
                return await ReadControllerColorsAsync(0);
            });
            // colors is null when the exchange failed (Exchange returns default) or there were no
            // controllers, and empty when controller 0 has no LEDs; in each case _lastColor stays
            // as it was.
            if (colors is { Length: > 0 })
            {
                _lastColor = colors[0];
            }
            return _lastColor;
        }

        /// <summary>
        /// In embedded mode sets every LED of every controller to the colour.
        /// </summary>
        public async Task SetColorAsync(byte r, byte g, byte b)
        {
            // Stored before the mode check, so GetSyncColorAsync returns it while unconnected or
            // in embedded mode.
            _lastColor = (r, g, b);
            if (!IsConnected || IsExternalMode) return;
            await Exchange(async () =>
            {
                for (int device = 0; device < _ledCounts.Length; device++)
                {
                    int count = _ledCounts[device];
                    // Payload: a 4-byte size counting the whole payload, a 2-byte LED count, then
                    // 4 bytes per LED as R, G, B and a pad byte left at 0. For 3 LEDs that is 6 +
                    // 12 = 18 bytes, with 18 in the size field.
                    var payload = new byte[6 + 4 * count];
                    BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)payload.Length);
                    BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), (ushort)count);
                    for (int led = 0; led < count; led++)
                    {
                        payload[6 + 4 * led] = r;
                        payload[7 + 4 * led] = g;
                        payload[8 + 4 * led] = b;
                    }
                    // The controller index goes in the header's device field; the LED list rides
                    // in the payload.
                    await SendAsync(device, UpdateLeds, payload);
                }
                // Exchange needs a value to return; a failure is handled inside it, which drops
                // the connection.
                return true;
            });
        }

        public void Dispose()
        {
            // Taking _ioLock waits for a running exchange to finish before the socket is closed.
            _ioLock.Wait();
            CloseConnection();
            _ioLock.Release();
            StopEmbedded();
        }

        /// <summary>
        /// Texts come from the key and the key plus "Detail", for example OpenRgbNotConnected and
        /// OpenRgbNotConnectedDetail. StatusChanged fires only on a change, so two failures in a
        /// row raise it once.
        /// </summary>
        private void SetStatus(bool connected, string messageKey)
        {
            var message = LanguageService.GetString(messageKey);
            var detail = LanguageService.GetString(messageKey + "Detail");
            bool changed = connected != IsConnected || message != CurrentStatusMessage || detail != CurrentStatusDetailMessage;
            IsConnected = connected;
            CurrentStatusMessage = message;
            CurrentStatusDetailMessage = detail;
            if (changed) StatusChanged?.Invoke(connected, message, detail);
        }

        /// <summary>
        /// Replaces the connection: connects, names this client and reads each controller's LED
        /// count.
        /// </summary>
        private async Task<bool> ConnectAsync(int port)
        {
            await _ioLock.WaitAsync();
            // The old connection is closed before the attempt, so a failure leaves none at all.
            CloseConnection();
            var client = new TcpClient();
            try
            {
                using var timeout = new CancellationTokenSource(ConnectTimeoutMs);
                // A timeout surfaces as an OperationCanceledException and, like a refused
                // connection, ends in the catch below with false.
                await client.ConnectAsync(Host, port, timeout.Token);
                _client = client;
                _stream = client.GetStream();
                // The client name is sent as NUL-terminated ASCII, and nothing is read for it.
                await SendAsync(0, SetClientName, Encoding.ASCII.GetBytes("N90\0"));
                int count = (int)await ReadControllerCountAsync();
                var ledCounts = new int[count];
                for (int device = 0; device < count; device++)
                {
                    // A controller's LED count is taken as the number of colours in its data
                    // block.
                    ledCounts[device] = (await ReadControllerColorsAsync(device)).Length;
                    await SendAsync(device, SetCustomMode, Array.Empty<byte>());
                }
                // Assigned only after every controller is read, so a failure part way leaves the
                // previous counts in place.
                _ledCounts = ledCounts;
                Logger.LogInfo($"[OpenRGB] Connected on port {port}: {count} controller(s)");
                return true;
            }
            catch (Exception)
            {
                // Drops the half-made connection; any exception, including a bad or short reply,
                // turns into false.
                CloseConnection();
                client.Dispose();
                return false;
            }
            finally
            {
                _ioLock.Release();
            }
        }

        private async Task<bool> ConnectEmbeddedAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            // Each round waits up to ConnectTimeoutMs for the connect and then 200 ms before the
            // next.
            while (stopwatch.ElapsedMilliseconds < EmbeddedStartTimeoutMs)
            {
                if (await ConnectAsync(EmbeddedPort)) return true;
                // HasExited != false is true when there is no process or it has exited, so the
                // wait ends early once the bundled server is gone.
                if (_embeddedProcess?.HasExited != false) return false;
                await Task.Delay(200);
            }
            return false;
        }

        private bool StartEmbedded()
        {
            if (_embeddedProcess is { HasExited: false }) return true;
            var path = Path.Combine(AppContext.BaseDirectory, "OpenRGB", OperatingSystem.IsWindows() ? "OpenRGB.exe" : "OpenRGB");
            if (!File.Exists(path))
            {
                Logger.LogInfo("[OpenRGB] Bundled OpenRGB not found: " + path);
                return false;
            }
            try
            {
                // UseShellExecute must be false for CreateNoWindow to take effect. Process.Start
                // can return null, which ConnectEmbeddedAsync then treats as an ended process.
                _embeddedProcess = Process.Start(new ProcessStartInfo(path, $"--server --server-port {EmbeddedPort}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                Logger.LogInfo("[OpenRGB] Started bundled OpenRGB: " + path);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[OpenRGB] Failed to start bundled OpenRGB");
                return false;
            }
        }

        private void StopEmbedded()
        {
            var process = _embeddedProcess;
            // The field is cleared before the kill, so even a failed kill leaves no process for
            // StartEmbedded to reuse.
            _embeddedProcess = null;
            if (process == null) return;
            try
            {
                if (!process.HasExited)
                {
                    // Kill(true) ends the whole process tree, then waits up to 5 s for it to go.
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[OpenRGB] Failed to end bundled OpenRGB");
            }
            process.Dispose();
        }

        private void CloseConnection()
        {
            // Nulling both fields makes SendAsync and RequestAsync throw "Not connected" until
            // ConnectAsync sets new ones.
            _stream?.Dispose();
            _client?.Dispose();
            _stream = null;
            _client = null;
        }

        /// <summary>
        /// One request and its reply at a time; a failure drops the connection, which then counts
        /// as not connected.
        /// </summary>
        private async Task<T?> Exchange<T>(Func<Task<T?>> exchange)
        {
            // RequestAsync takes the next reply from the shared stream, so two exchanges at once
            // could read each other's replies; the lock keeps them apart.
            await _ioLock.WaitAsync();
            try
            {
                return await exchange();
            }
            catch (Exception ex)
            {
                Logger.LogInfo("[OpenRGB] Connection lost: " + ex.Message);
                CloseConnection();
                // Set whichever mode the lost connection was in.
                IsPendingExternalRetry = true;
                SetStatus(false, "OpenRgbNotConnected");
                // default is null for the colour arrays of GetSyncColorAsync.
                return default;
            }
            finally
            {
                _ioLock.Release();
            }
        }

        private async Task SendAsync(int device, uint packetId, byte[] payload)
        {
            var stream = _stream ?? throw new IOException("Not connected");
            // Header: "ORGB", then device index, packet id and payload length as little-endian
            // uint32, 16 bytes in all. A request with an empty payload, such as the controller
            // count, is just these 16 bytes with a length of 0.
            var packet = new byte[16 + payload.Length];
            Encoding.ASCII.GetBytes("ORGB").CopyTo(packet, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), (uint)device);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), packetId);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)payload.Length);
            payload.CopyTo(packet, 16);
            await stream.WriteAsync(packet);
        }

        /// <summary>
        /// Sends a request and returns the payload of its reply, passing over packets the server
        /// sends on its own (such as DEVICE_LIST_UPDATED).
        /// </summary>
        private async Task<byte[]> RequestAsync(int device, uint packetId)
        {
            await SendAsync(device, packetId, Array.Empty<byte>());
            var stream = _stream ?? throw new IOException("Not connected");
            var header = new byte[16];
            // One 5 s budget covers the whole wait, skipped packets included.
            using var timeout = new CancellationTokenSource(5000);
            while (true)
            {
                await stream.ReadExactlyAsync(header, timeout.Token);
                if (Encoding.ASCII.GetString(header, 0, 4) != "ORGB") throw new IOException("Bad OpenRGB header");
                // The length comes from header bytes 12-15. A packet with another id is still read
                // in full, so the next header starts where expected.
                var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12))];
                await stream.ReadExactlyAsync(payload, timeout.Token);
                if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) == packetId) return payload;
            }
        }

        /// <summary>
        /// The reply payload starts with the count as a little-endian uint32.
        /// </summary>
        private async Task<uint> ReadControllerCountAsync() =>
            BinaryPrimitives.ReadUInt32LittleEndian(await RequestAsync(0, RequestControllerCount));

        /// <summary>
        /// Reads a controller data block (version 0) as far as its LEDs' current colours.
        /// </summary>
        private async Task<(byte R, byte G, byte B)[]> ReadControllerColorsAsync(int device)
        {
            var reader = new BlockReader(await RequestAsync(device, RequestControllerData));
            // Skips the block's 4-byte size and 4-byte device type.
            reader.Skip(4 + 4);
            // Version 0 has five strings here: name, description, version, serial and location.
            for (int i = 0; i < 5; i++) reader.String();
            int modeCount = reader.UInt16();
            // The active mode index.
            reader.Skip(4);
            for (int i = 0; i < modeCount; i++)
            {
                // Each mode: name, nine 4-byte fields, then a colour count and 4 bytes per colour.
                reader.String();
                reader.Skip(4 * 9);
                reader.Skip(4 * reader.UInt16());
            }
            int zoneCount = reader.UInt16();
            for (int i = 0; i < zoneCount; i++)
            {
                // Each zone: name, four 4-byte fields (type, minimum, maximum and LED count), then
                // a byte length and that many bytes of matrix data.
                reader.String();
                reader.Skip(4 * 4);
                reader.Skip(reader.UInt16());
            }
            int ledCount = reader.UInt16();
            for (int i = 0; i < ledCount; i++)
            {
                // Each LED: name and a 4-byte value.
                reader.String();
                reader.Skip(4);
            }
            var colors = new (byte R, byte G, byte B)[reader.UInt16()];
            for (int i = 0; i < colors.Length; i++)
            {
                // Stored as R, G, B and a pad byte.
                colors[i] = (reader.Byte(), reader.Byte(), reader.Byte());
                reader.Skip(1);
            }
            return colors;
        }

        /// <summary>
        /// Reading past the end throws from the array or span access, which ConnectAsync and
        /// Exchange turn into a failed connection.
        /// </summary>
        private sealed class BlockReader
        {
            private readonly byte[] _data;
            private int _offset;

            public BlockReader(byte[] data) => _data = data;

            /// <summary>
            /// Moves the offset only; the next read checks the range.
            /// </summary>
            public void Skip(int count) => _offset += count;

            public byte Byte() => _data[_offset++];

            public ushort UInt16()
            {
                var value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_offset));
                _offset += 2;
                return value;
            }

            public string String()
            {
                int length = UInt16();
                // The length counts a trailing NUL, which is left out of the text. For "abc" the
                // length is 4, 3 bytes become text, and the offset moves by 4. Math.Max keeps a
                // length of 0 from giving a negative count.
                var value = Encoding.UTF8.GetString(_data, _offset, Math.Max(0, length - 1));
                _offset += length;
                return value;
            }
        }
    }
}
