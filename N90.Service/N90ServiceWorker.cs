/*
 * Runs a hosted worker that fills one shared HardwareData object from the sensors about once a
 * second. Each cycle writes that object as indented JSON to data.json, sends it to the device
 * through HidSender, and notifies pipe clients. StartAsync opens the named pipe, discovers
 * sensors, loads setting.json and the registry visibility flags, and starts OpenRGB initialisation
 * in the background before the ExecuteAsync loop begins. Pipe handlers mostly just update cached
 * lighting, display-selection and custom-string state, and each cycle replays that cache to the
 * device. The Send...IfChanged helpers remember the last value the device accepted, so unchanged
 * values are not resent unless a one-shot force flag asks for a full replay.
 */
using N90.Shared.Services;
using N90.Shared.Communication;
using N90.Shared;
using N90.Service.Models;
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;

namespace N90.Service
{
    /// <summary>
    /// The loop, the pipe message handler and several Task.Run tasks all read and write the same
    /// fields. Values cached by a handler reach the device on the next loop iteration unless the
    /// handler sends them itself.
    /// </summary>
    public class N90ServiceWorker : BackgroundService
    {
        private readonly HardwareReader hardwareReader;
        private readonly HidSender hidSender;
        private readonly HardwareDisplayService hardwareDisplayService;
        private readonly TemperatureUnitService temperatureUnitService;
        private readonly LanguageService languageService;
        /// <summary>
        /// This is the single object that every cycle fills, serialises to data.json and passes to
        /// SendData. The per-item show flags on it also decide which display selections are
        /// allowed.
        /// </summary>
        private readonly HardwareData hardwareData;

        /// <summary>
        /// This is the delay in milliseconds between cycles. The real period is this delay plus the
        /// time the cycle's work takes.
        /// </summary>
        private const int UPDATE_INTERVAL = 1000;
        /// <summary>
        /// Assigned only in StartAsync. It is null until then, which is why ReportOpenRgbStatus and
        /// NotifyClientDataUpdated check it before sending.
        /// </summary>
        private NamedPipeServer _pipeServer;
        private bool _configurationChanged = false;
        /// <summary>
        /// Owned by this worker and disposed in StopAsync. Its StatusChanged event is wired in the
        /// constructor to push a status report to pipe clients.
        /// </summary>
        private readonly OpenRgbService _openRgbService = new OpenRgbService();
        /// <summary>
        /// Desired lighting state, filled from setting.json and from IPC messages.
        /// ReplayLightingStateAsync reads it every cycle and turns it into HID packets.
        /// </summary>
        private readonly LightingSettings _lightingSettings = new LightingSettings();
        /// <summary>
        /// Records the mode the replay actually chose. It can differ from
        /// _lightingSettings.LightMode when sync mode falls back to async because OpenRGB is not
        /// connected.
        /// </summary>
        private int _currentLightMode = -1; // -1 = unknown, 0 = SyncMode, 1 = AsyncMode
        private const int SyncMode = 0;
        private const int AsyncMode = 1;
        /// <summary>
        /// 0xFF has two uses here. It is the effect value that NormalizeLightEffectIndex passes
        /// through unchanged, and for display selection it is both the byte mask and the fallback
        /// the log calls slideshow.
        /// </summary>
        private const int LightEffectOffValue = 0xFF;
        /// <summary>
        /// Effect indexes 0 through 47 are kept. Any other value except 0xFF is turned into 0 by
        /// NormalizeLightEffectIndex.
        /// </summary>
        private const int MaxLightEffectModeValue = 47;
        /// <summary>
        /// Each _lastSent field holds the last value the device accepted, meaning the HidSender
        /// call returned true. While a field is still null the comparison in its Send...IfChanged
        /// helper never matches, so the first replay always sends.
        /// </summary>
        private bool? _lastSentLightSwitch;
        private byte? _lastSentLightBrightness;
        private byte? _lastSentDisplaySelection;
        private byte? _lastSentLightMode;
        private byte? _lastSentLightEffect;
        private (byte R, byte G, byte B)? _lastSentLightColor;
        private string? _lastSentCustomString;
        private bool _disableEmbeddedOpenRgb = false;
        /// <summary>
        /// These three flags are set by OnHidDeviceReopened; the lighting one is also set by the
        /// embedded OpenRGB toggle. Each replay method reads its flag at the start and clears it
        /// there, so the forced resend happens once, and a reopen during the replay forces the next.
        /// </summary>
        private bool _forceLightingReplayPending;
        private bool _forceDisplaySelectionReplayPending;
        private bool _forceCustomStringReplayPending;
        private readonly SemaphoreSlim _lightingReplayLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// These are the two optional shutdown routes. HandleShutdownServiceRequest prefers the
        /// host lifetime and uses the callback only when the lifetime is null.
        /// </summary>
        private readonly IHostApplicationLifetime? _hostApplicationLifetime;
        private readonly Action? _shutdownRequest;
        /// <summary>
        /// Holds 0 or 1 for Interlocked.Exchange. Once it is set to 1 it is never reset, so only
        /// the first shutdown request is acted on.
        /// </summary>
        private int _shutdownRequested;
        /// <summary>
        /// Any integer other than 0 becomes mode 1 (async) and 0 becomes sync. Text that is not an
        /// integer is ignored. Only the cache changes here; the device sees the new mode on the
        /// next lighting replay.
        /// </summary>
        private void HandleLightModeChanged(string data)
        {
            if (!int.TryParse(data, out int mode)) return;
            _lightingSettings.LightMode = mode != 0 ? AsyncMode : SyncMode;
            Logger.LogInfo($"[Lighting] Cached mode updated via IPC: {_lightingSettings.LightMode}");
        }

        // Selected sensors for sorting
        private Dictionary<string, string> _selectedSensors = new Dictionary<string, string>();
        /// <summary>
        /// Starts at 1 until StartAsync reads the real code from temperatureUnitService. The loop
        /// passes it to SendData as it is, and passes the result of comparing it with 1 to
        /// ReadHardwareData.
        /// </summary>
        private byte _currentTemperatureCode = 1;
        /// <summary>
        /// Write time of setting.json when it was last applied.
        /// RefreshReplayRuntimeSettingsIfChanged reloads the file only when its write time is later
        /// than this value.
        /// </summary>
        private DateTime _runtimeSettingsLastWriteTimeUtc = DateTime.MinValue;
        /// <summary>
        /// Desired display selection, which starts at the 0xFF fallback until settings load.
        /// ReplayDisplaySelectionState may send the fallback instead when the selected item is
        /// hidden.
        /// </summary>
        private byte _displaySelectionValue = LightEffectOffValue;
        /// <summary>
        /// Desired custom text. It is compared with _lastSentCustomString so the text is only
        /// resent when it changes or a forced replay is pending.
        /// </summary>
        private string _desiredCustomString = string.Empty;

        /// <summary>
        /// The host lifetime and the shutdown callback are both optional, and each is used only by
        /// HandleShutdownServiceRequest.
        /// </summary>
        public N90ServiceWorker(
            HardwareReader hardwareReader,
            HidSender hidSender,
            HardwareDisplayService hardwareDisplayService,
            TemperatureUnitService temperatureUnitService,
            LanguageService languageService,
            HardwareData hardwareData,
            IHostApplicationLifetime? hostApplicationLifetime = null,
            Action? shutdownRequest = null)
        {
            this.hardwareReader = hardwareReader;
            this.hidSender = hidSender;
            this.hardwareDisplayService = hardwareDisplayService;
            this.temperatureUnitService = temperatureUnitService;
            this.languageService = languageService;
            this.hardwareData = hardwareData;
            _hostApplicationLifetime = hostApplicationLifetime;
            _shutdownRequest = shutdownRequest;

            // The event arguments are discarded. The report runs on a thread-pool task so that the
            // code raising the event does not wait for the pipe send.
            _openRgbService.StatusChanged += (_, _, _) => { _ = Task.Run(ReportOpenRgbStatus); };
            // After a reopen the device's earlier state cannot be assumed, so the handler
            // schedules a one-shot full replay.
            hidSender.DeviceReopened += OnHidDeviceReopened;
            // This must run before StartAsync, the registry load or the loop touches the items,
            // because every later step assumes they are not null. It replaces any item objects
            // that were already on hardwareData.
            InitializeHardwareData();
        }

        /// <summary>
        /// Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        /// goes on, even when requests arrive concurrently. If neither shutdown route is available
        /// the request is only logged, and the flag still blocks later requests.
        /// </summary>
        private void HandleShutdownServiceRequest()
        {
            if (Interlocked.Exchange(ref _shutdownRequested, 1) == 1)
            {
                Logger.LogInfo("Shutdown request already received, ignoring duplicate IPC.");
                return;
            }

            Logger.LogInfo("Graceful shutdown requested via IPC.");

            if (_hostApplicationLifetime is not null)
            {
                _hostApplicationLifetime.StopApplication();
                return;
            }

            if (_shutdownRequest is not null)
            {
                _shutdownRequest();
                return;
            }

            Logger.LogInfo("No shutdown handler is available for the current service host.");
        }

        /// <summary>
        /// The order of startup matters: pipe first, then sensors, then settings, then registry
        /// visibility, then OpenRGB in the background. base.StartAsync comes last and launches
        /// ExecuteAsync.
        /// </summary>
        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            Logger.LogInfo("BELVILIX N70 Service Worker starting...");

            // Initialize NamedPipe server
            _pipeServer = new NamedPipeServer("N90_Pipe");
            // The handler is attached before the server starts so that no early message arrives
            // without a subscriber.
            _pipeServer.MessageReceived += OnMessageReceived;
            // The server's accept loop runs on its own task and StartAsync does not wait for it,
            // so an exception thrown there is not observed by this method.
            _ = Task.Run(async () => await _pipeServer.StartAsync());
            Logger.LogInfo("NamedPipe server started");

            // Initialize sensor discovery first
            Logger.LogInfo("Initializing sensor discovery...");
            hardwareReader.DiscoverAllSensors();

            // Load configuration after discovery
            hardwareReader.ReloadConfiguration();

            Logger.LogInfo("Sensor discovery and configuration initialized");

            // The display state is loaded into hardwareData first, then its custom text is copied
            // into the desired value, so the first cycle's replay sends the saved text. A null
            // CustomString item gives an empty string.
            hardwareDisplayService.LoadHardwareDisplayState(hardwareData);
            _desiredCustomString = hardwareData.CustomString?.value ?? string.Empty;
            temperatureUnitService.ApplyTemperatureUnitSetting();
            // ApplyConfigurationSettings below overwrites this code again from setting.json, so
            // setting.json has the final say at startup.
            _currentTemperatureCode = temperatureUnitService.TemperatureCelsiusCode;
            languageService.ApplyLanguageSetting();

            // Load configuration settings from file
            var settings = ServiceAppSettings.Load();
            ApplyConfigurationSettings(settings);
            // The file's write time is recorded right after applying it, so the first loop cycle
            // does not apply the same file a second time.
            _runtimeSettingsLastWriteTimeUtc = GetConfigFileLastWriteTimeUtc();

            // Load display preferences from registry instead of config file
            Logger.LogInfo("Loading display preferences from registry...");
            // Visibility is loaded after the display selection. IsDisplaySelectionAvailable
            // depends on these show flags when deciding whether the selection or the fallback is
            // sent.
            LoadDisplayPreferencesFromRegistry();

            Logger.LogInfo("BELVILIX N70 Service Worker started successfully.");

            // Initialize OpenRGB in background (non-blocking)
            _ = Task.Run(async () =>
            {
                // The loop can run several cycles before this completes. Until IsConnected turns
                // true, a desired sync mode is replayed as the async fallback.
                var ok = await _openRgbService.InitializeAsync();
                Logger.LogInfo($"[OpenRGB] Init result: {ok}, External={_openRgbService.IsExternalMode}");
                await ReportOpenRgbStatus();
            });

            await base.StartAsync(cancellationToken);
        }
        /// <summary>
        /// Each cycle reads sensors, stamps the date and time, writes data.json, sends the
        /// readings, applies any external edit to setting.json, replays display selection, custom
        /// text and lighting, and finally notifies clients.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Read hardware data
                    hardwareReader.ReadHardwareData(hardwareData, _currentTemperatureCode == 1);

                    // Update date/time
                    var now = DateTime.Now;
                    // The time takes the invariant culture's ':' separator, which SendData
                    // expects, whatever the machine's own is; the '-' in the date format is a
                    // literal character.
                    hardwareData.Date.value = now.ToString("yyyy-MM-dd");
                    hardwareData.Time.value = now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    // GetWeekdayString reapplies and reloads the language setting on every call,
                    // so a language change shows up within one cycle.
                    hardwareData.Weekday.value = GetWeekdayString(now.DayOfWeek);
                    // Serialize hardware data to JSON and write to file
                    string filePath = GetDataFilePath();
                    string jsonData = JsonSerializer.Serialize(hardwareData, new JsonSerializerOptions { WriteIndented = true });
                    // The whole file is overwritten each cycle. Passing the token lets a shutdown
                    // interrupt the write.
                    await File.WriteAllTextAsync(filePath, jsonData, stoppingToken);

                    // The readings go out before the settings replays, so within one cycle the
                    // device gets sensor data first and control packets after.
                    hidSender.SendData(hardwareData, _currentTemperatureCode);
                    // Any external edit to setting.json is applied before the replays, so it
                    // reaches the device in the same cycle.
                    RefreshReplayRuntimeSettingsIfChanged();
                    ReplayDisplaySelectionState();
                    ReplayCustomStringState();

                    // 每周期重放灯光设置
                    await ReplayLightingStateAsync();
                    // Clients are notified only after the file write has completed, so a client
                    // reading the path sees this cycle's data.
                    await NotifyClientDataUpdated(filePath);

                }
                catch (Exception ex)
                {
                    // An exception skips the rest of this cycle but not the loop. State that was
                    // not sent stays different from the last sent values and is tried again next
                    // cycle.
                    Logger.LogInfo($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] - Error: {ex.Message}");
                    Logger.LogInfo("Stack trace: " + ex.StackTrace);
                }

                // This delay is outside the try block. Cancellation throws
                // OperationCanceledException here, which ends ExecuteAsync instead of being logged
                // as a cycle error.
                await Task.Delay(UPDATE_INTERVAL, stoppingToken);
            }
        }
        /// <summary>
        /// The pipe server and OpenRGB are disposed first. Only then does base.StopAsync signal the
        /// loop's token and wait for ExecuteAsync to finish.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            Logger.LogInfo("BELVILIX N70 Service Worker stopping...");

            try
            {
                // Dispose NamedPipe server
                _pipeServer?.Dispose();
                Logger.LogInfo("NamedPipe server stopped");

                // Dispose OpenRGB service
                _openRgbService.Dispose();
                Logger.LogInfo("OpenRGB service disposed.");

                Logger.LogInfo("BELVILIX N70 Worker stopped.");
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Error during cleanup: " + ex.Message);
            }
            await base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// Most cases only update cached state, which the next cycle replays. Custom text is sent
        /// immediately, and the embedded toggle and status query run on separate tasks because they
        /// await. Unknown message types fall through, and handler exceptions are logged rather than
        /// rethrown.
        /// </summary>
        private void OnMessageReceived(IpcMessage message)
        {
            try
            {
                Logger.LogInfo($"Received message: {message.Type}");

                switch (message.Type)
                {
                    case MessageType.SelectedSensorData:
                        HandleSelectedSensorData(message.Data);
                        break;
                    case MessageType.TemperatureUnitChanged:
                        // The unit is re-read from the service, not from the message data, so the
                        // message only works as a trigger.
                        temperatureUnitService.ApplyTemperatureUnitSetting();
                        _currentTemperatureCode = temperatureUnitService.TemperatureCelsiusCode;
                        Logger.LogInfo("Temperature unit setting updated via pipe: " +
                                      (_currentTemperatureCode == 0 ? "Celsius" : "Fahrenheit"));
                        Logger.LogInfo($"Temperature code: {_currentTemperatureCode}, UseFahrenheit: {temperatureUnitService.UseFahrenheit}");
                        break;
                    case MessageType.LanguageChanged:
                        languageService.ApplyLanguageSetting();
                        Logger.LogInfo("Language setting updated via pipe");
                        // The status report is sent again so the client receives a new report
                        // after the language change.
                        _ = Task.Run(ReportOpenRgbStatus);
                        break;
                    case MessageType.CustomStringChanged:
                        HandleCustomStringChanged(message.Data);
                        break;
                    case MessageType.BrightnessChanged:
                        // Data that is not an integer is ignored. Values are clamped, so 150
                        // becomes 100 and -5 becomes 0, before the next replay sends the
                        // brightness as a byte.
                        if (int.TryParse(message.Data, out int brightness))
                        {
                            _lightingSettings.LightBrightness = Math.Clamp(brightness, 0, 100);
                            Logger.LogInfo($"[Lighting] Cached brightness updated via IPC: {_lightingSettings.LightBrightness}");
                        }
                        break;
                    case MessageType.ConfigurationChanged:
                        HandleConfigurationChanged(message.Data);
                        break;
                    case MessageType.DisplayPreferencesChanged:
                        HandleDisplayPreferencesChanged(message.Data);
                        break;
                    case MessageType.DisplaySelectionChanged:
                        HandleDisplaySelectionChanged(message.Data);
                        break;
                    case MessageType.LightModeChanged:
                        HandleLightModeChanged(message.Data);
                        break;
                    case MessageType.LightColorChanged:
                        HandleLightColorChanged(message.Data);
                        break;
                    case MessageType.LightEffectChanged:
                        HandleLightEffectChanged(message.Data);
                        break;
                    case MessageType.DisableEmbeddedOpenRgbChanged:
                        // This runs off the message thread because it awaits OpenRGB
                        // reinitialisation and a full lighting replay.
                        _ = Task.Run(async () => await HandleEmbeddedOpenRgbDisabledChanged(message.Data));
                        break;
                    case MessageType.ShutdownServiceRequested:
                        HandleShutdownServiceRequest();
                        break;
                    case MessageType.OpenRgbStatusQuery:
                        _ = Task.Run(async () =>
                        {
                            // 等待重试时自动重连外部 OpenRGB
                            if (_openRgbService.IsPendingExternalRetry)
                            {
                                // A reconnect is tried only while the service reports a pending
                                // external retry. A successful reconnect is followed by a replay
                                // so the device picks up the external sync colour straight away.
                                var nowConnected = await _openRgbService.TryReconnectAsync();
                                if (nowConnected)
                                    await ReplayLightingStateAsync();
                            }
                            await ReportOpenRgbStatus();
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Error handling message: " + ex.Message);
            }
        }



        /// <summary>
        /// Expects exactly three comma-separated bytes, such as "255,128,0". byte.TryParse accepts
        /// surrounding whitespace, so "255, 128, 0" also works. Four parts or any value above 255
        /// leave the cached colour unchanged.
        /// </summary>
        private void HandleLightColorChanged(string data)
        {
            var parts = data.Split(',');
            if (parts.Length != 3) return;
            if (!byte.TryParse(parts[0], out byte r) ||
                !byte.TryParse(parts[1], out byte g) ||
                !byte.TryParse(parts[2], out byte b)) return;
            _lightingSettings.LightColorR = r;
            _lightingSettings.LightColorG = g;
            _lightingSettings.LightColorB = b;
            Logger.LogInfo($"[Lighting] Cached RGB updated via IPC: R={r} G={g} B={b}");
        }

        private void HandleLightEffectChanged(string data)
        {
            if (!int.TryParse(data, out int effectIndex)) return;
            // For example, 12 stays 12, 255 stays 255 (off), and 200 or -3 becomes 0.
            _lightingSettings.LightEffectIndex = NormalizeLightEffectIndex(effectIndex);
            Logger.LogInfo($"[Lighting] Cached effect index updated via IPC: {_lightingSettings.LightEffectIndex}");
        }

        /// <summary>
        /// Text that is not an integer leaves the cached selection unchanged. A parsed value is
        /// masked and checked, so 272 (0x110) becomes 0x10, while 0x15, which is not a supported
        /// code, becomes 0xFF.
        /// </summary>
        private void HandleDisplaySelectionChanged(string data)
        {
            if (!int.TryParse(data, out int selectionValue))
            {
                return;
            }

            _displaySelectionValue = NormalizeDisplaySelectionValue(selectionValue);
            Logger.LogInfo($"[Display] Cached selection updated via IPC: 0x{_displaySelectionValue:X2}");
        }

        private void HandleCustomStringChanged(string data)
        {
            // A null message payload is stored as an empty string, so comparisons with the last
            // sent text never see null from this path.
            _desiredCustomString = data ?? string.Empty;

            if (hardwareData.CustomString is not null)
            {
                // The text is also written into hardwareData, so data.json and SendData carry it
                // from the next cycle on.
                hardwareData.CustomString.value = _desiredCustomString;
            }

            Logger.LogInfo("[Display] Cached custom string updated via IPC: " + _desiredCustomString);
            // Sent right away instead of waiting for the loop. If the send fails, the loop's
            // ReplayCustomStringState retries it because the last sent value stays unchanged.
            SendCustomStringIfChanged(_desiredCustomString);
        }

        /// <summary>
        /// Returns quietly before StartAsync has created the pipe. The current sync colour and the
        /// service's connection flags and messages are packed into one JSON status report. Failures
        /// are only logged, so callers on Task.Run never fault.
        /// </summary>
        private async Task ReportOpenRgbStatus()
        {
            try
            {
                if (_pipeServer == null) return;
                var (r, g, b) = await _openRgbService.GetSyncColorAsync();
                var status = new OpenRgbStatusMessage
                {
                    IsConnected = _openRgbService.IsConnected,
                    IsExternalMode = _openRgbService.IsExternalMode,
                    DisableEmbeddedOpenRgb = _openRgbService.DisableEmbeddedOpenRgb,
                    CurrentR = r,
                    CurrentG = g,
                    CurrentB = b,
                    StatusMessage = _openRgbService.CurrentStatusMessage,
                    DetailMessage = _openRgbService.CurrentStatusDetailMessage
                };
                var msg = new IpcMessage
                {
                    Type = MessageType.OpenRgbStatusReport,
                    Data = JsonSerializer.Serialize(status)
                };
                await _pipeServer.SendMessageAsync(msg);
            }
            catch (Exception ex)
            {
                Logger.LogInfo("[OpenRGB] ReportStatus failed: " + ex.Message);
            }
        }

        /// <summary>重放灯光状态到 HID（灯光开关 + 亮度 + 模式 + 颜色/特效），每周期调用确保设备始终与配置一致。</summary>
        private async Task ReplayLightingStateAsync()
        {
            // One replay at a time: the loop, the status query and the embedded toggle all replay,
            // and they share the last-sent fields and the force flag.
            await _lightingReplayLock.WaitAsync();
            try
            {
                // The force flag is captured once so every packet in this replay uses the same
                // value, and cleared at once, so a device reopened during this replay forces the
                // next one.
                var forceReplay = _forceLightingReplayPending;
                _forceLightingReplayPending = false;
                SendLightSwitchIfChanged(_lightingSettings.LightEnabled, forceReplay);
                // Brightness is clamped to 0–100 before the byte cast, so the cast can never wrap.
                SendLightBrightnessIfChanged((byte)Math.Clamp(_lightingSettings.LightBrightness, 0, 100), forceReplay);
                if (_lightingSettings.LightMode == SyncMode)
                {
                    // The fallback sends async mode with the cached colour and effect. LightMode
                    // itself stays at sync, so the sync path returns as soon as IsConnected turns
                    // true.
                    if (!_openRgbService.IsConnected)
                    {
                        // OpenRGB 不可用：动态降级为异步灯效，但保留同步模式标记（软件重连后恢复）
                        _currentLightMode = AsyncMode;
                        Logger.LogInfo("[Lighting] Desired sync mode restored from setting.json, but OpenRGB is unavailable. Replaying async fallback.");
                        SendLightModeIfChanged(AsyncMode, forceReplay);
                        SendLightColorIfChanged(_lightingSettings.LightColorR,
                                                _lightingSettings.LightColorG,
                                                _lightingSettings.LightColorB,
                                                forceReplay);
                        SendLightEffectIfChanged((byte)NormalizeLightEffectIndex(_lightingSettings.LightEffectIndex), forceReplay);
                    }
                    else
                    {
                        _currentLightMode = SyncMode;
                        SendLightModeIfChanged(SyncMode, forceReplay);
                        if (_openRgbService.IsExternalMode)
                        {
                            // 外部 SDK 模式：重放外部同步颜色
                            var ext = await _openRgbService.GetSyncColorAsync();
                            SendLightColorIfChanged(ext.R, ext.G, ext.B, forceReplay);
                            // Forgetting the last sent effect makes a later switch to async resend the
                            // effect even if its index has not changed, because sync mode does not
                            // send effects.
                            _lastSentLightEffect = null;
                        }
                        else
                        {
                            // 内嵌 SDK 模式：重放同步颜色
                            SendLightColorIfChanged(_lightingSettings.LightColorR,
                                                    _lightingSettings.LightColorG,
                                                    _lightingSettings.LightColorB,
                                                    forceReplay);
                            _lastSentLightEffect = null;
                            // In embedded mode the cached colour is also pushed to OpenRGB on every
                            // cycle, not only when it changes.
                            await _openRgbService.SetColorAsync(
                                _lightingSettings.LightColorR,
                                _lightingSettings.LightColorG,
                                _lightingSettings.LightColorB);
                        }
                    }
                }
                else // AsyncMode
                {
                    _currentLightMode = AsyncMode;
                    SendLightModeIfChanged(AsyncMode, forceReplay);
                    SendLightColorIfChanged(_lightingSettings.LightColorR,
                                            _lightingSettings.LightColorG,
                                            _lightingSettings.LightColorB,
                                            forceReplay);
                    SendLightEffectIfChanged((byte)NormalizeLightEffectIndex(_lightingSettings.LightEffectIndex), forceReplay);
                }

                // While OpenRGB is connected the client gets a status report every cycle, which
                // carries the current sync colour.
                if (_openRgbService.IsConnected)
                {
                    await ReportOpenRgbStatus();
                }
            }
            finally
            {
                _lightingReplayLock.Release();
            }
        }

        /// <summary>
        /// A selection whose item is hidden is replaced by the 0xFF fallback only for this send;
        /// the stored selection is kept. For example, 0x10 with CPUTemperature.show false sends
        /// 0xFF until that item is shown again, and then 0x10 is sent once more.
        /// </summary>
        private void ReplayDisplaySelectionState()
        {
            var forceReplay = _forceDisplaySelectionReplayPending;
            _forceDisplaySelectionReplayPending = false;
            var selectionValue = _displaySelectionValue;

            if (selectionValue != LightEffectOffValue && !IsDisplaySelectionAvailable(selectionValue))
            {
                Logger.LogInfo(
                    $"[Display] Selected type 0x{selectionValue:X2} is not enabled, fallback to slideshow.");
                selectionValue = LightEffectOffValue;
            }

            SendDisplaySelectionIfChanged(selectionValue, forceReplay);
        }

        /// <summary>
        /// Sends the desired custom text only when it differs from the last text the device
        /// accepted, or when a forced replay is pending after a device reopen.
        /// </summary>
        private void ReplayCustomStringState()
        {
            var forceReplay = _forceCustomStringReplayPending;
            _forceCustomStringReplayPending = false;
            SendCustomStringIfChanged(_desiredCustomString, forceReplay);
        }

        /// <summary>
        /// All Send...IfChanged helpers follow the same rule. They skip when the value equals the
        /// last accepted value and no force is requested, and they record the value only when the
        /// HidSender call returns true, so a failed send is tried again next cycle.
        /// </summary>
        private void SendLightSwitchIfChanged(bool on, bool forceReplay = false)
        {
            if (!forceReplay && _lastSentLightSwitch == on)
            {
                return;
            }

            if (hidSender.SendLightSwitch(on))
            {
                _lastSentLightSwitch = on;
            }
        }

        private void SendLightBrightnessIfChanged(byte brightness, bool forceReplay = false)
        {
            if (!forceReplay && _lastSentLightBrightness == brightness)
            {
                return;
            }

            if (hidSender.SendLightBrightness(brightness))
            {
                _lastSentLightBrightness = brightness;
            }
        }

        private void SendDisplaySelectionIfChanged(byte selectionValue, bool forceReplay = false)
        {
            if (!forceReplay && _lastSentDisplaySelection == selectionValue)
            {
                return;
            }

            if (hidSender.SendDisplaySelection(selectionValue))
            {
                _lastSentDisplaySelection = selectionValue;
            }
        }

        private void SendLightModeIfChanged(byte mode, bool forceReplay = false)
        {
            if (!forceReplay && _lastSentLightMode == mode)
            {
                return;
            }

            if (hidSender.SendLightMode(mode))
            {
                _lastSentLightMode = mode;
            }
        }

        /// <summary>
        /// Effect indexes are sent with SendRainbowEffect, including the 0xFF value that
        /// NormalizeLightEffectIndex keeps.
        /// </summary>
        private void SendLightEffectIfChanged(byte effectIndex, bool forceReplay = false)
        {
            if (!forceReplay && _lastSentLightEffect == effectIndex)
            {
                return;
            }

            if (hidSender.SendRainbowEffect(effectIndex))
            {
                _lastSentLightEffect = effectIndex;
            }
        }

        private void SendLightColorIfChanged(byte r, byte g, byte b, bool forceReplay = false)
        {
            // When the nullable tuple is null the pattern does not match, so the first colour is
            // always sent. After that, all three channels must match for the send to be skipped.
            if (!forceReplay && _lastSentLightColor is (var lastR, var lastG, var lastB)
                && lastR == r && lastG == g && lastB == b)
            {
                return;
            }

            if (hidSender.SendLightColor(r, g, b))
            {
                _lastSentLightColor = (r, g, b);
            }
        }

        private void SendCustomStringIfChanged(string? customStr, bool forceReplay = false)
        {
            // The strings are compared by ordinal equality, so null and empty count as different
            // values and the first send of an empty text still goes out.
            if (!forceReplay && _lastSentCustomString == customStr)
            {
                return;
            }

            if (hidSender.SendCustomStr(customStr))
            {
                _lastSentCustomString = customStr;
            }
        }

        /// <summary>
        /// Accepts "true" or "false" in any letter case; anything else is ignored. The embedded
        /// OpenRGB setting is changed first, then a full replay is forced so the device matches the
        /// new connection. The final report covers the case where the replay did not report because
        /// OpenRGB is not connected.
        /// </summary>
        private async Task HandleEmbeddedOpenRgbDisabledChanged(string data)
        {
            if (!bool.TryParse(data, out var disabled))
            {
                return;
            }

            _disableEmbeddedOpenRgb = disabled;
            Logger.LogInfo($"[OpenRGB] Disable embedded OpenRGB updated via IPC: {disabled}");

            var reinitialized = await _openRgbService.SetEmbeddedOpenRgbDisabledAsync(disabled);
            Logger.LogInfo($"[OpenRGB] Reinitialized after embedded toggle: {reinitialized}, External={_openRgbService.IsExternalMode}");

            _forceLightingReplayPending = true;
            await ReplayLightingStateAsync();
            await ReportOpenRgbStatus();
        }

        /// <summary>
        /// Only sets the flags. The resends happen in the next loop cycle, after that cycle's
        /// readings have gone out.
        /// </summary>
        private void OnHidDeviceReopened()
        {
            _forceLightingReplayPending = true;
            _forceDisplaySelectionReplayPending = true;
            _forceCustomStringReplayPending = true;
            Logger.LogInfo("[HID] Device reopened, schedule one-time replay for display selection, custom string and lighting control packets.");
        }

        /// <summary>
        /// The whole dictionary is replaced, not merged. A JSON payload of null gives null and is
        /// ignored, and malformed JSON is logged while the old selection is kept.
        /// </summary>
        private void HandleSelectedSensorData(string data)
        {
            try
            {
                var selectedSensors = JsonSerializer.Deserialize<Dictionary<string, string>>(data);
                if (selectedSensors != null)
                {
                    _selectedSensors = selectedSensors;
                    Logger.LogInfo($"Updated selected sensors: {selectedSensors.Count} sensors");
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo("Error parsing selected sensor data: " + ex.Message);
            }
        }

        /// <summary>
        /// The message payload is not used; any notification triggers a full reload of visibility
        /// from the registry.
        /// </summary>
        private void HandleDisplayPreferencesChanged(string data)
        {
            try
            {
                Logger.LogInfo($"Received display preferences change notification, reloading from registry");
                LoadDisplayPreferencesFromRegistry();
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"Error reloading display preferences from registry: {ex.Message}");
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it under HKLM, which needs write access. A missing
        /// value defaults to 1, meaning visible. Convert.ToBoolean turns a DWORD 0 into false and
        /// anything else into true, and accepts the strings "True" and "False". Any other string
        /// throws, which sends the whole load to the fallback that shows every item, including
        /// items already loaded from the registry.
        /// </summary>
        private void LoadDisplayPreferencesFromRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SystemMonitor\HardwareDisplay"))
                {
                    // Load visibility settings for all properties
                    var propertyNames = new[] {
                        "Date", "Time", "Weekday", "CPUModel", "GPUModel", "CustomString",
                        "CPUTemperature", "CPUUsage", "CPUPower", "CPUFanSpeed",
                        "GPUTemperature", "GPUMemoryUsage", "GPUPower",
                        "RAMUsage", "AvailableRAM",
                        "HDDTemperature", "HDDUsage",
                        "CaseFan1Speed", "CaseFan2Speed",
                        "UploadSpeed", "DownloadSpeed"
                    };

                    // Counts the names processed, not the values actually present in the registry,
                    // so it always reaches 21 when no exception occurs.
                    int loadedCount = 0;
                    foreach (var propertyName in propertyNames)
                    {
                        var value = key.GetValue(propertyName, 1);
                        bool visible = Convert.ToBoolean(value);
                        switch (propertyName)
                        {
                            case "Date":
                                if (hardwareData.Date != null) hardwareData.Date.show = visible;
                                break;
                            case "Time":
                                if (hardwareData.Time != null) hardwareData.Time.show = visible;
                                break;
                            case "Weekday":
                                if (hardwareData.Weekday != null) hardwareData.Weekday.show = visible;
                                break;
                            case "CPUTemperature":
                                if (hardwareData.CPUTemperature != null) hardwareData.CPUTemperature.show = visible;
                                break;
                            case "CPUUsage":
                                if (hardwareData.CPUUsage != null) hardwareData.CPUUsage.show = visible;
                                break;
                            case "CPUPower":
                                if (hardwareData.CPUPower != null) hardwareData.CPUPower.show = visible;
                                break;
                            case "CPUFanSpeed":
                                if (hardwareData.CPUFanSpeed != null) hardwareData.CPUFanSpeed.show = visible;
                                break;
                            case "CPUModel":
                                if (hardwareData.CPUModel != null) hardwareData.CPUModel.show = visible;
                                break;
                            case "GPUTemperature":
                                if (hardwareData.GPUTemperature != null) hardwareData.GPUTemperature.show = visible;
                                break;
                            case "GPUMemoryUsage":
                                if (hardwareData.GPUMemoryUsage != null) hardwareData.GPUMemoryUsage.show = visible;
                                break;
                            case "GPUPower":
                                if (hardwareData.GPUPower != null) hardwareData.GPUPower.show = visible;
                                break;
                            case "GPUModel":
                                if (hardwareData.GPUModel != null) hardwareData.GPUModel.show = visible;
                                break;
                            case "RAMUsage":
                                if (hardwareData.RAMUsage != null) hardwareData.RAMUsage.show = visible;
                                break;
                            case "AvailableRAM":
                                if (hardwareData.AvailableRAM != null) hardwareData.AvailableRAM.show = visible;
                                break;
                            case "CaseFan1Speed":
                                if (hardwareData.CaseFan1Speed != null) hardwareData.CaseFan1Speed.show = visible;
                                break;
                            case "CaseFan2Speed":
                                if (hardwareData.CaseFan2Speed != null) hardwareData.CaseFan2Speed.show = visible;
                                break;
                            case "HDDTemperature":
                                if (hardwareData.HDDTemperature != null) hardwareData.HDDTemperature.show = visible;
                                break;
                            case "HDDUsage":
                                if (hardwareData.HDDUsage != null) hardwareData.HDDUsage.show = visible;
                                break;
                            case "UploadSpeed":
                                if (hardwareData.UploadSpeed != null) hardwareData.UploadSpeed.show = visible;
                                break;
                            case "DownloadSpeed":
                                if (hardwareData.DownloadSpeed != null) hardwareData.DownloadSpeed.show = visible;
                                break;
                            case "CustomString":
                                if (hardwareData.CustomString != null) hardwareData.CustomString.show = visible;
                                break;
                        }
                        loadedCount++;
                    }

                    Logger.LogInfo($"Loaded {loadedCount} display preferences from registry");
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"Error loading display preferences from registry: {ex.Message}");
                SetDefaultDisplayPreferences();
            }
        }

        /// <summary>
        /// Used only when the registry load fails. Every item is shown, so
        /// IsDisplaySelectionAvailable accepts every supported selection until the next successful
        /// load.
        /// </summary>
        private void SetDefaultDisplayPreferences()
        {
            // If registry loading failed, set all to visible as default
            if (hardwareData != null)
            {
                if (hardwareData.Date != null) hardwareData.Date.show = true;
                if (hardwareData.Time != null) hardwareData.Time.show = true;
                if (hardwareData.Weekday != null) hardwareData.Weekday.show = true;
                if (hardwareData.CPUTemperature != null) hardwareData.CPUTemperature.show = true;
                if (hardwareData.CPUUsage != null) hardwareData.CPUUsage.show = true;
                if (hardwareData.CPUPower != null) hardwareData.CPUPower.show = true;
                if (hardwareData.CPUFanSpeed != null) hardwareData.CPUFanSpeed.show = true;
                if (hardwareData.CPUModel != null) hardwareData.CPUModel.show = true;
                if (hardwareData.GPUTemperature != null) hardwareData.GPUTemperature.show = true;
                if (hardwareData.GPUMemoryUsage != null) hardwareData.GPUMemoryUsage.show = true;
                if (hardwareData.GPUPower != null) hardwareData.GPUPower.show = true;
                if (hardwareData.GPUModel != null) hardwareData.GPUModel.show = true;
                if (hardwareData.RAMUsage != null) hardwareData.RAMUsage.show = true;
                if (hardwareData.AvailableRAM != null) hardwareData.AvailableRAM.show = true;
                if (hardwareData.CaseFan1Speed != null) hardwareData.CaseFan1Speed.show = true;
                if (hardwareData.CaseFan2Speed != null) hardwareData.CaseFan2Speed.show = true;
                if (hardwareData.HDDTemperature != null) hardwareData.HDDTemperature.show = true;
                if (hardwareData.HDDUsage != null) hardwareData.HDDUsage.show = true;
                if (hardwareData.UploadSpeed != null) hardwareData.UploadSpeed.show = true;
                if (hardwareData.DownloadSpeed != null) hardwareData.DownloadSpeed.show = true;
                if (hardwareData.CustomString != null) hardwareData.CustomString.show = true;

                Logger.LogInfo("Set default display preferences (all visible)");
            }
        }

        /// <summary>
        /// Sends the data file path with a local-time timestamp after each cycle's write. The call
        /// is skipped before the pipe exists, and send failures are dropped so the loop never stops
        /// because of them.
        /// </summary>
        private async Task NotifyClientDataUpdated(string dataFilePath)
        {
            try
            {
                if (_pipeServer != null)
                {
                    var notification = new
                    {
                        DataFilePath = dataFilePath,
                        Action = "DataUpdated",
                        Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    var message = new IpcMessage
                    {
                        Type = MessageType.DataUpdated,
                        Data = JsonSerializer.Serialize(notification)
                    };
                    await _pipeServer.SendMessageAsync(message);
                }
            }
            catch (Exception)
            {
                // Ignore notification errors to not affect main functionality
            }
        }

        /// <summary>
        /// The payload is not used. The sensor configuration and setting.json are both reloaded,
        /// and the recorded write time is updated so the loop's refresh does not apply the same
        /// file again.
        /// </summary>
        private void HandleConfigurationChanged(string data)
        {
            try
            {
                Logger.LogInfo("Configuration changed notification received");

                // Reload hardware reader configuration
                hardwareReader.ReloadConfiguration();
                Logger.LogInfo("HardwareReader configuration reloaded");

                // Read configuration directly from our own configuration file
                string configFilePath = GetConfigFilePath();
                Logger.LogInfo($"Reading configuration from: {configFilePath}");

                // Load configuration settings using the shared model
                var settings = ServiceAppSettings.Load();

                // Apply loaded configuration settings
                ApplyConfigurationSettings(settings);
                _runtimeSettingsLastWriteTimeUtc = GetConfigFileLastWriteTimeUtc();
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"Error handling configuration change: {ex.Message}");
            }
        }

        /// <summary>
        /// The steps run in order inside one try block. An exception in one step skips every later
        /// step; for example, a failure while applying lighting leaves the embedded OpenRGB flag
        /// unapplied. The temperature unit is also saved through the service, not only applied.
        /// </summary>
        private void ApplyConfigurationSettings(ServiceAppSettings settings)
        {
            try
            {
                // Apply temperature unit setting
                temperatureUnitService.UseFahrenheit = settings.Fahrenheit;
                temperatureUnitService.SaveTemperatureUnitSetting();
                _currentTemperatureCode = temperatureUnitService.TemperatureCelsiusCode;
                Logger.LogInfo("Applied temperature unit from config: " +
                              (settings.Fahrenheit ? "Fahrenheit" : "Celsius"));

                // Apply sensor settings directly
                var sensorSettings = settings.GetSensorSettings();
                _selectedSensors = sensorSettings;
                Logger.LogInfo($"Applied sensor settings from config: {sensorSettings.Count} sensors");

                // Apply display selection
                ApplyDisplaySelection(settings.DisplaySelectionValue);

                // Apply lighting settings
                ApplyLightingSettings(settings.Lighting);

                // Apply embedded OpenRGB setting
                ApplyEmbeddedOpenRgbSetting(settings.DisableEmbeddedOpenRgb);

                Logger.LogInfo("Configuration settings applied successfully");
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"Error applying configuration settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Any nonzero mode becomes async. Brightness is clamped and the effect is normalised here,
        /// so the replay never sees out-of-range values from the file.
        /// </summary>
        private void ApplyLightingSettings(LightingSettings lighting)
        {
            _lightingSettings.LightEnabled = lighting.LightEnabled;
            _lightingSettings.LightBrightness = Math.Clamp(lighting.LightBrightness, 0, 100);
            _lightingSettings.LightMode = lighting.LightMode != 0 ? AsyncMode : SyncMode;
            _lightingSettings.LightColorR = lighting.LightColorR;
            _lightingSettings.LightColorG = lighting.LightColorG;
            _lightingSettings.LightColorB = lighting.LightColorB;
            _lightingSettings.LightEffectIndex = NormalizeLightEffectIndex(lighting.LightEffectIndex);
            Logger.LogInfo($"[Lighting] Loaded from setting.json: Enabled={_lightingSettings.LightEnabled}, " +
                           $"Brightness={_lightingSettings.LightBrightness}, Mode={_lightingSettings.LightMode}, " +
                           $"RGB=({_lightingSettings.LightColorR},{_lightingSettings.LightColorG},{_lightingSettings.LightColorB}), " +
                           $"Effect={_lightingSettings.LightEffectIndex}");
        }

        /// <summary>
        /// Compares the file's UTC write time with the last applied time, and an equal time counts
        /// as unchanged. Only display selection, lighting and the embedded flag are reapplied here,
        /// not temperature or sensors. If Load throws, the recorded time is not advanced, so the
        /// next cycle tries again.
        /// </summary>
        private void RefreshReplayRuntimeSettingsIfChanged()
        {
            var configFilePath = GetConfigFilePath();
            if (!File.Exists(configFilePath))
            {
                return;
            }

            var lastWriteTimeUtc = File.GetLastWriteTimeUtc(configFilePath);
            if (lastWriteTimeUtc <= _runtimeSettingsLastWriteTimeUtc)
            {
                return;
            }

            var settings = ServiceAppSettings.Load();
            ApplyDisplaySelection(settings.DisplaySelectionValue);
            ApplyLightingSettings(settings.Lighting);
            ApplyEmbeddedOpenRgbSetting(settings.DisableEmbeddedOpenRgb);
            _runtimeSettingsLastWriteTimeUtc = lastWriteTimeUtc;

            Logger.LogInfo($"[RuntimeSettings] Refreshed display/lighting replay state from setting.json at {lastWriteTimeUtc:O}");
        }

        /// <summary>
        /// Unlike the IPC toggle, this call is not awaited and does not force a lighting replay.
        /// Changes reach the device through the normal per-cycle replay.
        /// </summary>
        private void ApplyEmbeddedOpenRgbSetting(bool disabled)
        {
            _disableEmbeddedOpenRgb = disabled;
            _openRgbService.SetEmbeddedOpenRgbDisabled(disabled);
            Logger.LogInfo($"[OpenRGB] Loaded DisableEmbeddedOpenRgb={disabled} from setting.json");
        }

        /// <summary>
        /// 0xFF is checked before the range test because it lies outside 0–47 but must be kept as
        /// the off value.
        /// </summary>
        private static int NormalizeLightEffectIndex(int effectIndex)
        {
            if (effectIndex == LightEffectOffValue)
            {
                return LightEffectOffValue;
            }

            if (effectIndex < 0 || effectIndex > MaxLightEffectModeValue)
            {
                return 0;
            }

            return effectIndex;
        }

        /// <summary>
        /// Only the cached value changes. Whether the selection or the fallback is sent is decided
        /// at replay time, using the visibility flags that apply then.
        /// </summary>
        private void ApplyDisplaySelection(int displaySelectionValue)
        {
            _displaySelectionValue = NormalizeDisplaySelectionValue(displaySelectionValue);
            Logger.LogInfo($"[Display] Loaded from setting.json: Selection=0x{_displaySelectionValue:X2}");
        }

        private static byte NormalizeDisplaySelectionValue(int displaySelectionValue)
        {
            // Only the low byte is kept, so -1 becomes 0xFF and 0x123 becomes 0x23, which is a
            // supported code. Any unsupported byte falls back to 0xFF.
            byte normalized = unchecked((byte)(displaySelectionValue & LightEffectOffValue));
            return normalized == LightEffectOffValue || IsSupportedDisplayType(normalized)
                ? normalized
                : (byte)LightEffectOffValue;
        }

        /// <summary>
        /// Each supported code is tied to one hardwareData item here. A code is available only when
        /// that item exists and its show flag is true; unknown codes are never available.
        /// </summary>
        private bool IsDisplaySelectionAvailable(byte selectionValue)
        {
            return selectionValue switch
            {
                0x00 => hardwareData.Date?.show == true,
                0x01 => hardwareData.Time?.show == true,
                0x02 => hardwareData.Weekday?.show == true,
                0x10 => hardwareData.CPUTemperature?.show == true,
                0x11 => hardwareData.CPUUsage?.show == true,
                0x12 => hardwareData.CPUPower?.show == true,
                0x13 => hardwareData.CPUFanSpeed?.show == true,
                0x14 => hardwareData.CPUModel?.show == true,
                0x20 => hardwareData.GPUTemperature?.show == true,
                0x21 => hardwareData.GPUMemoryUsage?.show == true,
                0x22 => hardwareData.GPUPower?.show == true,
                0x23 => hardwareData.GPUModel?.show == true,
                0x30 => hardwareData.RAMUsage?.show == true,
                0x31 => hardwareData.AvailableRAM?.show == true,
                0x40 => hardwareData.CaseFan1Speed?.show == true,
                0x41 => hardwareData.CaseFan2Speed?.show == true,
                0x50 => hardwareData.HDDTemperature?.show == true,
                0x51 => hardwareData.HDDUsage?.show == true,
                0x60 => hardwareData.UploadSpeed?.show == true,
                0x61 => hardwareData.DownloadSpeed?.show == true,
                0x70 => hardwareData.CustomString?.show == true,
                _ => false
            };
        }

        /// <summary>
        /// This list must stay in step with the codes handled by IsDisplaySelectionAvailable. A
        /// code listed here but missing there would always be replayed as the fallback.
        /// </summary>
        private static bool IsSupportedDisplayType(byte selectionValue)
        {
            return selectionValue is 0x00 or 0x01 or 0x02
                or 0x10 or 0x11 or 0x12 or 0x13 or 0x14
                or 0x20 or 0x21 or 0x22 or 0x23
                or 0x30 or 0x31
                or 0x40 or 0x41
                or 0x50 or 0x51
                or 0x60 or 0x61
                or 0x70;
        }

        /// <summary>
        /// Creates the directory on every call so that callers can use the path without checking it
        /// first.
        /// </summary>
        private string GetConfigFilePath()
        {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVILIX", "N70");
            Directory.CreateDirectory(dataDirectory);
            return Path.Combine(dataDirectory, "setting.json");
        }

        /// <summary>
        /// A missing file gives DateTime.MinValue, so a file created later always counts as newer.
        /// </summary>
        private DateTime GetConfigFileLastWriteTimeUtc()
        {
            var configFilePath = GetConfigFilePath();
            return File.Exists(configFilePath)
                ? File.GetLastWriteTimeUtc(configFilePath)
                : DateTime.MinValue;
        }

        /// <summary>
        /// Uses the same directory as setting.json, and creates it on every call before the loop
        /// writes to it.
        /// </summary>
        private string GetDataFilePath()
        {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVILIX", "N70");
            Directory.CreateDirectory(dataDirectory);
            return Path.Combine(dataDirectory, "data.json");
        }

        /// <summary>
        /// Fresh item objects are created so that null checks elsewhere pass. Values and show flags
        /// start at whatever defaults these item classes define.
        /// </summary>
        private void InitializeHardwareData()
        {
            hardwareData.Date = new Date();
            hardwareData.Time = new Time();
            hardwareData.Weekday = new Weekday();
            hardwareData.CPUTemperature = new CPUTemperature();
            hardwareData.CPUUsage = new CPUUsage();
            hardwareData.CPUPower = new CPUPower();
            hardwareData.CPUFanSpeed = new CPUFanSpeed();
            hardwareData.CPUModel = new CPUModel();
            hardwareData.GPUTemperature = new GPUTemperature();
            hardwareData.GPUMemoryUsage = new GPUMemoryUsage();
            hardwareData.GPUPower = new GPUPower();
            hardwareData.GPUModel = new GPUModel();
            hardwareData.RAMUsage = new RAMUsage();
            hardwareData.AvailableRAM = new AvailableRAM();
            hardwareData.CaseFan1Speed = new CaseFan1Speed();
            hardwareData.CaseFan2Speed = new CaseFan2Speed();
            hardwareData.HDDTemperature = new HDDTemperature();
            hardwareData.HDDUsage = new HDDUsage();
            hardwareData.UploadSpeed = new UploadSpeed();
            hardwareData.DownloadSpeed = new DownloadSpeed();
            hardwareData.CustomString = new CustomString();
        }

        /// <summary>
        /// The language is reapplied and reloaded on every call. Only an exact "en-US" gives
        /// English names; any other setting gives Chinese names. The default arms are unreachable
        /// for defined DayOfWeek values.
        /// </summary>
        private string GetWeekdayString(DayOfWeek dayOfWeek)
        {
            // Ensure we have the latest language setting before generating weekday string
            languageService.ApplyLanguageSetting();

            // Check current language setting and return appropriate weekday string
            string currentLanguage = languageService.LoadLanguageSetting();
            Logger.LogInfo($"[DEBUG] Current language setting: {currentLanguage}");
            Logger.LogInfo($"[DEBUG] Current thread culture: {System.Threading.Thread.CurrentThread.CurrentUICulture.Name}");

            if (currentLanguage == "en-US")
            {
                return dayOfWeek switch
                {
                    DayOfWeek.Monday => "Monday",
                    DayOfWeek.Tuesday => "Tuesday",
                    DayOfWeek.Wednesday => "Wednesday",
                    DayOfWeek.Thursday => "Thursday",
                    DayOfWeek.Friday => "Friday",
                    DayOfWeek.Saturday => "Saturday",
                    DayOfWeek.Sunday => "Sunday",
                    _ => "Monday"
                };
            }
            else
            {
                return dayOfWeek switch
                {
                    DayOfWeek.Monday => "星期一",
                    DayOfWeek.Tuesday => "星期二",
                    DayOfWeek.Wednesday => "星期三",
                    DayOfWeek.Thursday => "星期四",
                    DayOfWeek.Friday => "星期五",
                    DayOfWeek.Saturday => "星期六",
                    DayOfWeek.Sunday => "星期日",
                    _ => "星期一"
                };
            }
        }


    }
}
