/*
 * Keeps one shared copy of the latest hardware readings for the client and relays user commands to
 * the background service. Construction loads the per-item show/hide choices from the registry,
 * then tries the named pipe. When it connects, pushed readings and a data.json snapshot flow
 * through PublishHardwareData, which stamps the show flags and raises HardwareDataUpdated. When it
 * doesn't, a background loop polls data.json every two seconds or falls back to zeroed demo data.
 * Each Send method wraps one command in an IpcMessage and drops it when the pipe is down, and a
 * changed show choice is written to the registry before the service is told to reread it.
 */
using N90.Shared;
using N90.Shared.Communication;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace N90.Client.Services
{
    public class HardwareDataManager
    {
        /// <summary>
        /// Created lazily by Instance, and the constructor starts the pipe connection, so the first
        /// access to Instance starts all data flow.
        /// </summary>
        private static HardwareDataManager? _instance;
        private static readonly object _lock = new object();
        
        /// <summary>
        /// Null until InitializeAsync runs its first step; every sender tests IsConnected through
        /// the null-conditional, so a null or dropped client turns a send into a no-op.
        /// </summary>
        private NamedPipeClient? _pipeClient;
        /// <summary>
        /// The object last handed to subscribers; ApplyUserPreferences edits it in place, so
        /// subscribers, GetLastKnownData and later preference updates all share this one instance.
        /// </summary>
        private HardwareData? _lastKnownData;
        /// <summary>
        /// Cached so code that looks after the status arrived can read it through
        /// GetLastOpenRgbStatus instead of waiting for the next message.
        /// </summary>
        private OpenRgbStatusMessage? _lastOpenRgbStatus;
        /// <summary>
        /// Milliseconds between passes of the data.json polling loop.
        /// </summary>
        private const int UPDATE_INTERVAL = 2000;

        public event Action<HardwareData>? HardwareDataUpdated;
        public event Action<OpenRgbStatusMessage>? OpenRgbStatusUpdated;
        /// <summary>
        /// False when the client was never created as well as when it is not connected.
        /// </summary>
        public bool IsServiceConnected => _pipeClient?.IsConnected == true;

        /// <summary>
        /// Double-checked lock: the outer null test skips locking once the manager exists, and the
        /// inner test stops two threads that both saw null from building two managers and two pipe
        /// connections.
        /// </summary>
        public static HardwareDataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new HardwareDataManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Show/hide choice per data type name; filled with every known name at construction and
        /// extended by GetUserShowPreference for any other name asked about. A concurrent
        /// dictionary, because the UI, polling and pipe threads all read and write it.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _userShowPreferences = new();

        /// <summary>
        /// Preferences are loaded before the connection starts so the first published data already
        /// carries the stored show flags. InitializeAsync is not awaited, so Instance returns while
        /// the connection attempt of up to five seconds is still running and IsServiceConnected can
        /// read false at first.
        /// </summary>
        private HardwareDataManager()
        {
            LoadAllUserPreferencesFromRegistry();
            InitializeAsync();
        }

        /// <summary>
        /// Declared async void so the constructor can start it without waiting; every failure is
        /// caught here because an exception escaping an async void method reaches no caller.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                _pipeClient = new NamedPipeClient("N90_Pipe");
                _pipeClient.MessageReceived += OnMessageReceived;

                // Waits up to 5000 ms for the service; when that fails the polling loop is started
                // instead.
                var connected = await _pipeClient.ConnectAsync(5000);
                if (!connected)
                {
                    Console.WriteLine("HardwareDataManager: pipe not connected, falling back to data.json polling");
                    // Run on the thread pool and not awaited, so the endless polling loop does not
                    // hold up this method.
                    _ = Task.Run(ReadFromJsonFile);
                    return;
                }

                Console.WriteLine("HardwareDataManager: connected to Service pipe");
                // Asks for the OpenRgb status right after connecting; the reply arrives later as
                // an OpenRgbStatusReport message handled in OnMessageReceived.
                await RequestOpenRgbStatusAsync();

                // Publishes whatever data.json holds now so the UI has readings before the service
                // pushes its first HardwareData message.
                await ReadDataSnapshotFromJson();
            }
            catch (Exception ex)
            {
                Console.WriteLine("HardwareDataManager initialization failed: " + ex.Message);
                // A failure while creating the client, connecting or sending the status request
                // also falls back to polling.
                _ = Task.Run(ReadFromJsonFile);
            }
        }

        /// <summary>
        /// Reacts to three message types; any other type is ignored.
        /// </summary>
        private void OnMessageReceived(IpcMessage message)
        {
            if (message.Type == MessageType.HardwareData)
            {
                try
                {
                    // message.Data carries the readings as JSON text; a payload that deserializes
                    // to null is dropped without publishing.
                    var hardwareData = JsonSerializer.Deserialize<HardwareData>(message.Data);
                    if (hardwareData != null)
                    {
                        PublishHardwareData(hardwareData);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error deserializing hardware data: " + ex.Message);
                }
                return;
            }

            if (message.Type == MessageType.DataUpdated)
            {
                // A DataUpdated message carries no readings here; it only triggers a fresh read of
                // data.json on the thread pool.
                _ = Task.Run(ReadDataSnapshotFromJson);
                return;
            }

            if (message.Type == MessageType.OpenRgbStatusReport)
            {
                try
                {
                    var status = JsonSerializer.Deserialize<OpenRgbStatusMessage>(message.Data);
                    if (status != null)
                    {
                        // Stored before the event is raised so a handler that calls
                        // GetLastOpenRgbStatus sees the new value.
                        _lastOpenRgbStatus = status;
                        OpenRgbStatusUpdated?.Invoke(status);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error deserializing OpenRGB status: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Gets the last received OpenRGB status from the service.
        /// </summary>
        public OpenRgbStatusMessage? GetLastOpenRgbStatus()
        {
            return _lastOpenRgbStatus;
        }

        /// <summary>
        /// Lets other code inject readings; they still pass through the preference step, so the
        /// stored choices override the show flags they arrive with.
        /// </summary>
        public void UpdateLastKnownData(HardwareData data)
        {
            PublishHardwareData(data);
        }

        /// <summary>
        /// The single publish path: preferences are stamped first so subscribers never see the
        /// incoming show flags, then the object is cached, then the event fires.
        /// </summary>
        private void PublishHardwareData(HardwareData data)
        {
            ApplyUserPreferences(data);
            _lastKnownData = data;
            HardwareDataUpdated?.Invoke(data);
        }

        /// <summary>
        /// Returns without sending or reporting anything when the pipe is down.
        /// </summary>
        public async Task RequestOpenRgbStatusAsync()
        {
            if (_pipeClient?.IsConnected != true)
                return;

            await _pipeClient.SendMessageAsync(new IpcMessage
            {
                Type = MessageType.OpenRgbStatusQuery,
                Data = string.Empty
            });
        }

        /// <summary>
        /// Sends the flag as bool.ToString text, so the service receives "True" or "False".
        /// </summary>
        public async Task SendEmbeddedOpenRgbDisabledChanged(bool disabled)
        {
            if (_pipeClient?.IsConnected != true)
                return;

            await _pipeClient.SendMessageAsync(new IpcMessage
            {
                Type = MessageType.DisableEmbeddedOpenRgbChanged,
                Data = disabled.ToString()
            });
        }

        /// <summary>
        /// Reads data.json once; a missing file or a read or parse error leaves the last published
        /// data unchanged and raises no event.
        /// </summary>
        private async Task ReadDataSnapshotFromJson()
        {
            var filePath = GetDataFilePath();
            if (!File.Exists(filePath))
                return;

            try
            {
                var jsonString = await File.ReadAllTextAsync(filePath);
                var hwData = JsonSerializer.Deserialize<HardwareData>(jsonString);
                if (hwData != null)
                {
                    PublishHardwareData(hwData);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading JSON snapshot: " + ex.Message);
            }
        }

        /// <summary>
        /// Polling fallback, run on the thread pool. When the file is absent at the first check it
        /// publishes one demo snapshot and returns without polling; otherwise it loops forever,
        /// rereading every UPDATE_INTERVAL and publishing demo data for any pass where the file has
        /// gone missing.
        /// </summary>
        private async Task ReadFromJsonFile()
        {
            var filePath = GetDataFilePath();
            Console.WriteLine("Looking for data file at: " + filePath);
            
            if (!File.Exists(filePath))
            {
                Console.WriteLine("Data file not found at: " + filePath + ". Using demo data.");
                GenerateDemoData();
                return;
            }

            while (true)
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        Console.WriteLine($"Data file not found at {DateTime.Now:HH:mm:ss}, using demo data");
                        GenerateDemoData();
                    }
                    else
                    {
                        await ReadDataSnapshotFromJson();
                        Console.WriteLine($"Updated UI with data from JSON at {DateTime.Now:HH:mm:ss}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error reading JSON file: " + ex.Message);
                    GenerateDemoData();
                }
                
                // The delay follows every pass, including failed ones, so the loop runs at most
                // once every two seconds.
                await Task.Delay(UPDATE_INTERVAL);
            }
        }

        /// <summary>
        /// Builds a snapshot with the current local date, time and weekday and zero or null for
        /// every sensor, so the display has something to show without any data source.
        /// </summary>
        private void GenerateDemoData()
        {
            var now = DateTime.Now;

            // Weekday uses the "dddd" format, so the day name follows the current culture; every
            // item starts shown and is then overridden by the stored choices.
            var demoData = new HardwareData
            {
                Date = new Date { value = now.ToString("yyyy-MM-dd"), show = true },
                Time = new Time { value = now.ToString("HH:mm:ss"), show = true },
                Weekday = new Weekday { value = now.ToString("dddd"), show = true },
                CPUTemperature = new CPUTemperature { value = 0, show = true },
                CPUUsage = new CPUUsage { value = 0, show = true },
                CPUPower = new CPUPower { value = 0, show = true },
                CPUFanSpeed = new CPUFanSpeed { value = 0, show = true },
                CPUModel = new CPUModel { value = null, show = true },
                GPUTemperature = new GPUTemperature { value = 0, show = true },
                GPUMemoryUsage = new GPUMemoryUsage { value = 0, show = true },
                GPUPower = new GPUPower { value = 0, show = true },
                GPUModel = new GPUModel { value = null, show = true },
                RAMUsage = new RAMUsage { value = 0, show = true },
                AvailableRAM = new AvailableRAM { value = 0, show = true },
                CaseFan1Speed = new CaseFan1Speed { value = 0, show = true },
                CaseFan2Speed = new CaseFan2Speed { value = 0, show = true },
                HDDTemperature = new HDDTemperature { value = 0, show = true },
                HDDUsage = new HDDUsage { value = 0, show = true },
                UploadSpeed = new UploadSpeed { value = 0, show = true },
                DownloadSpeed = new DownloadSpeed { value = 0, show = true },
                CustomString = new CustomString { value = null, show = true },
            };

            // Apply user preferences to demo data
            ApplyUserPreferences(demoData);
            
            // Same caching and event steps as PublishHardwareData, done directly because
            // preferences were already applied above.
            _lastKnownData = demoData;
            HardwareDataUpdated?.Invoke(demoData);
        }


        /// <summary>
        /// Returns the shared instance, or null before anything has been published; changes a
        /// caller makes to it stay in the object later re-raised by SetUserShowPreference.
        /// </summary>
        public HardwareData? GetLastKnownData()
        {
            return _lastKnownData;
        }

        /// <summary>
        /// The text goes into Data unchanged; nothing is sent or logged when disconnected.
        /// </summary>
        public async Task SendCustomStringUpdate(string customString)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.CustomStringChanged,
                    Data = customString
                };
                await _pipeClient.SendMessageAsync(message);
            }
        }

        /// <summary>
        /// The value is sent as decimal text, e.g. 75 becomes "75"; its range is not checked here.
        /// </summary>
        public async Task SendBrightnessUpdate(int brightness)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.BrightnessChanged,
                    Data = brightness.ToString()
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent brightness update: {brightness}%");
            }
            else
            {
                Console.WriteLine($"Cannot send brightness update: pipe client not connected");
            }
        }

        /// <summary>
        /// Null or empty dictionaries are skipped before the connection check. The values are
        /// serialized as one JSON object keyed by sensor key, e.g. {"A":42.5}.
        /// </summary>
        public async Task SendSelectedSensorData(Dictionary<string, object> selectedData)
        {
            if (selectedData == null || selectedData.Count == 0)
                return;

            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.SelectedSensorData,
                    Data = System.Text.Json.JsonSerializer.Serialize(selectedData)
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent {selectedData.Count} selected sensor values to HID");
            }
            else
            {
                Console.WriteLine($"Cannot send selected sensor data: pipe client not connected");
            }
        }

        /// <summary>
        /// Runs fire-and-forget from SetUserShowPreference, so every error is logged and swallowed
        /// here; it must follow the registry write because the message carries no choices itself.
        /// </summary>
        private async Task SendDisplayPreferencesToService()
        {
            try
            {
                if (_pipeClient?.IsConnected == true)
                {
                    // Send a simple notification that preferences changed
                    // Service will reload everything from registry
                    var message = new IpcMessage
                    {
                        Type = MessageType.DisplayPreferencesChanged,
                        Data = "reload_from_registry"
                    };
                    await _pipeClient.SendMessageAsync(message);
                    Console.WriteLine("Notified Service to reload display preferences from registry");
                }
                else
                {
                    Console.WriteLine("Cannot notify Service: pipe client not connected");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error notifying Service about display preferences change: {ex.Message}");
            }
        }


        /// <summary>
        /// Sends an empty payload; the message type alone tells the service a setting changed, and
        /// nothing is logged when disconnected.
        /// </summary>
        public async Task SendTemperatureUnitChanged()
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.TemperatureUnitChanged,
                    Data = ""
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine("Sent temperature unit change notification to service");
            }
        }

        /// <summary>
        /// Same shape as SendTemperatureUnitChanged: empty payload and silent when disconnected.
        /// </summary>
        public async Task SendLanguageChanged()
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.LanguageChanged,
                    Data = ""
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine("Sent language change notification to service");
            }
        }

        // HID Control Methods
        public async Task SendLightModeChanged(int mode)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.LightModeChanged,
                    Data = mode.ToString()
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent light mode: {mode}");
            }
            else
            {
                Console.WriteLine($"Cannot send light mode: pipe client not connected");
            }
        }

        /// <summary>
        /// Packs the color as comma-separated decimal text, e.g. (255, 128, 0) becomes "255,128,0".
        /// </summary>
        public async Task SendLightColorChanged(byte r, byte g, byte b)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.LightColorChanged,
                    Data = $"{r},{g},{b}"
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent light color: R={r} G={g} B={b}");
            }
            else
            {
                Console.WriteLine($"Cannot send light color: pipe client not connected");
            }
        }

        public async Task SendLightEffectChanged(int effectIndex)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.LightEffectChanged,
                    Data = effectIndex.ToString()
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent light effect: {effectIndex}");
            }
            else
            {
                Console.WriteLine($"Cannot send light effect: pipe client not connected");
            }
        }

        /// <summary>
        /// The payload is a JSON object with ConfigPath, the fixed Action string and a local-time
        /// Timestamp in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        public async Task SendConfigurationChanged(string configPath)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.ConfigurationChanged,
                    Data = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        ConfigPath = configPath,
                        Action = "ConfigurationChanged",
                        Timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    })
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent configuration change notification to service: {configPath}");
            }
            else
            {
                Console.WriteLine($"Cannot send configuration change notification: pipe client not connected");
            }
        }

        /// <summary>
        /// The byte is sent as decimal text while the log shows hex, e.g. 0x1A goes out as "26".
        /// </summary>
        public async Task SendDisplaySelectionChanged(byte selectionValue)
        {
            if (_pipeClient?.IsConnected == true)
            {
                var message = new IpcMessage
                {
                    Type = MessageType.DisplaySelectionChanged,
                    Data = selectionValue.ToString()
                };
                await _pipeClient.SendMessageAsync(message);
                Console.WriteLine($"Sent display selection: 0x{selectionValue:X2}");
            }
            else
            {
                Console.WriteLine($"Cannot send display selection: pipe client not connected");
            }
        }

        /// <summary>
        /// Returns true once the message has been sent and false only when not connected; true does
        /// not say whether the service actually stopped.
        /// </summary>
        public async Task<bool> SendShutdownServiceRequest()
        {
            if (_pipeClient?.IsConnected != true)
            {
                Console.WriteLine("Cannot send service shutdown request: pipe client not connected");
                return false;
            }

            var message = new IpcMessage
            {
                Type = MessageType.ShutdownServiceRequested,
                Data = string.Empty
            };

            await _pipeClient.SendMessageAsync(message);
            Console.WriteLine("Sent graceful shutdown request to service");
            return true;
        }

        /// <summary>
        /// Order matters: memory first, then the registry, then the service notice on the thread
        /// pool, so the service rereads a value already written. Finally the cached data is
        /// restamped and re-raised so the UI updates without waiting for new readings.
        /// </summary>
        public void SetUserShowPreference(string dataType, bool show)
        {
            _userShowPreferences[dataType] = show;
            SaveUserShowPreferenceToRegistry(dataType, show);
            _ = Task.Run(async () => await SendDisplayPreferencesToService());
            // Re-apply user preferences to the current data and publish update
            if (_lastKnownData != null)
            {
                ApplyUserPreferences(_lastKnownData);
                HardwareDataUpdated?.Invoke(_lastKnownData);
            }
        }

        /// <summary>
        /// Checks memory first; on a miss it reads the registry and caches the result, so a later
        /// registry change for that name is not picked up here.
        /// </summary>
        public bool GetUserShowPreference(string dataType)
        {
            if (_userShowPreferences.TryGetValue(dataType, out var show))
                return show;
            
            // Load from registry if not in memory
            var registryValue = LoadUserShowPreferenceFromRegistry(dataType);
            _userShowPreferences[dataType] = registryValue;
            return registryValue;
        }

        /// <summary>
        /// Opens or creates the key under HKLM; a missing value defaults to 1, which
        /// Convert.ToBoolean turns into true, while a stored 0 gives false.
        /// </summary>
        private bool LoadUserShowPreferenceFromRegistry(string dataType)
        {
            try
            {
                using var hardwareDisplayKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SystemMonitor\HardwareDisplay");
                
                // Read from layout: HardwareDisplay\<DataType>
                var value = hardwareDisplayKey.GetValue(dataType, 1);
                
                return Convert.ToBoolean(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading user show preference for {dataType}: {ex.Message}");
                return true; // Default to showing data
            }
        }

        /// <summary>
        /// Stores 1 or 0 as an integer so the readers' Convert.ToBoolean maps it back; failures are
        /// only logged, leaving the in-memory choice changed but not stored.
        /// </summary>
        private void SaveUserShowPreferenceToRegistry(string dataType, bool show)
        {
            try
            {
                using var hardwareDisplayKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SystemMonitor\HardwareDisplay");
                // Save to new layout: HardwareDisplay\<DataType>
                hardwareDisplayKey.SetValue(dataType, show ? 1 : 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving user show preference for {dataType}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads every known name, including the older aliases ApplyUserPreferences falls back to;
        /// a name with no stored value counts as shown.
        /// </summary>
        private void LoadAllUserPreferencesFromRegistry()
        {
            try
            {
                using var hardwareDisplayKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SystemMonitor\HardwareDisplay");
                
                // Must match the list in SetDefaultUserPreferences and the names checked in
                // ApplyUserPreferences, or a name would load but never be applied.
                var dataTypes = new[] { 
                    "Date", "Time", "Weekday", "CPUModel", "GPUModel", "CustomString",
                    "CPUTemperature", "CPUUsage", "CPUPower", "CPUFanSpeed", "GPUTemperature", "GPUMemoryUsage", "GPUPower", 
                    "RAMUsage", "AvailableRAM", "UsedRAM", "HDDTemperature", "HDDUsage", 
                    "DriveTemperature", "DriveUsage", "CaseFan1Speed", "CaseFan2Speed",
                    "UploadSpeed", "DownloadSpeed", "NetworkUploadSpeed", "NetworkDownloadSpeed"
                };
                
                foreach (var dataType in dataTypes)
                {
                    // Load from new layout only: HardwareDisplay\<DataType>
                    var value = hardwareDisplayKey.GetValue(dataType, 1);
                    _userShowPreferences[dataType] = Convert.ToBoolean(value);
                }
                Console.WriteLine($"Loaded {_userShowPreferences.Count} user preferences from registry");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading user preferences from registry: {ex.Message}");
                // Any error, even after some values loaded, sets every name back to shown and so
                // replaces the values already read.
                SetDefaultUserPreferences();
            }
        }

        /// <summary>
        /// Marks every known name shown in memory only; nothing is written to the registry.
        /// </summary>
        private void SetDefaultUserPreferences()
        {
            var dataTypes = new[] { 
                "Date", "Time", "Weekday", "CPUModel", "GPUModel", "CustomString",
                "CPUTemperature", "CPUUsage", "CPUPower", "CPUFanSpeed", "GPUTemperature", "GPUMemoryUsage", "GPUPower", 
                "RAMUsage", "AvailableRAM", "UsedRAM", "HDDTemperature", "HDDUsage", 
                "DriveTemperature", "DriveUsage", "CaseFan1Speed", "CaseFan2Speed",
                "UploadSpeed", "DownloadSpeed", "NetworkUploadSpeed", "NetworkDownloadSpeed"
            };
            
            foreach (var dataType in dataTypes)
            {
                _userShowPreferences[dataType] = true;
            }
        }

        /// <summary>
        /// Resolves to data.json in a folder under the all-users application data folder, creating
        /// that folder on every call so the later existence checks and reads look in a directory
        /// that exists.
        /// </summary>
        private string GetDataFilePath()
        {
            var programDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BELVILIX",
                "N70");
            Directory.CreateDirectory(programDataFolder);
            return Path.Combine(programDataFolder, "data.json");
        }

        /// <summary>
        /// Overwrites each item's show flag in place from the stored choices; an item that is null,
        /// or whose name has no entry, keeps the flag it arrived with. For the four items with two
        /// possible names the current name wins and the older one is used only when the current one
        /// is absent, e.g. with only DriveUsage=false stored, HDDUsage.show becomes false.
        /// </summary>
        private void ApplyUserPreferences(HardwareData data)
        {
            // Apply user preferences to all data types
            if (data.Date != null && _userShowPreferences.ContainsKey("Date"))
                data.Date.show = _userShowPreferences["Date"];
            
            if (data.Time != null && _userShowPreferences.ContainsKey("Time"))
                data.Time.show = _userShowPreferences["Time"];
            
            if (data.Weekday != null && _userShowPreferences.ContainsKey("Weekday"))
                data.Weekday.show = _userShowPreferences["Weekday"];
            
            if (data.CPUModel != null && _userShowPreferences.ContainsKey("CPUModel"))
                data.CPUModel.show = _userShowPreferences["CPUModel"];
            
            if (data.GPUModel != null && _userShowPreferences.ContainsKey("GPUModel"))
                data.GPUModel.show = _userShowPreferences["GPUModel"];
            
            if (data.CustomString != null && _userShowPreferences.ContainsKey("CustomString"))
                data.CustomString.show = _userShowPreferences["CustomString"];
            
            // Temperature and usage sensors
            if (data.CPUTemperature != null && _userShowPreferences.ContainsKey("CPUTemperature"))
                data.CPUTemperature.show = _userShowPreferences["CPUTemperature"];
            
            if (data.CPUUsage != null && _userShowPreferences.ContainsKey("CPUUsage"))
                data.CPUUsage.show = _userShowPreferences["CPUUsage"];
            
            if (data.CPUPower != null && _userShowPreferences.ContainsKey("CPUPower"))
                data.CPUPower.show = _userShowPreferences["CPUPower"];
            
            if (data.CPUFanSpeed != null && _userShowPreferences.ContainsKey("CPUFanSpeed"))
                data.CPUFanSpeed.show = _userShowPreferences["CPUFanSpeed"];
            
            if (data.GPUTemperature != null && _userShowPreferences.ContainsKey("GPUTemperature"))
                data.GPUTemperature.show = _userShowPreferences["GPUTemperature"];
            
            if (data.GPUMemoryUsage != null && _userShowPreferences.ContainsKey("GPUMemoryUsage"))
                data.GPUMemoryUsage.show = _userShowPreferences["GPUMemoryUsage"];
            
            if (data.GPUPower != null && _userShowPreferences.ContainsKey("GPUPower"))
                data.GPUPower.show = _userShowPreferences["GPUPower"];
            
            if (data.RAMUsage != null && _userShowPreferences.ContainsKey("RAMUsage"))
                data.RAMUsage.show = _userShowPreferences["RAMUsage"];
            
            // RAM Available/Used - handle both new and old naming
            if (data.AvailableRAM != null) {
                if (_userShowPreferences.ContainsKey("AvailableRAM"))
                    data.AvailableRAM.show = _userShowPreferences["AvailableRAM"];
                else if (_userShowPreferences.ContainsKey("UsedRAM"))
                    data.AvailableRAM.show = _userShowPreferences["UsedRAM"]; // Backward compatibility
            }
            
            // HDD/Drive Temperature - handle both new and old naming
            if (data.HDDTemperature != null) {
                if (_userShowPreferences.ContainsKey("HDDTemperature"))
                    data.HDDTemperature.show = _userShowPreferences["HDDTemperature"];
                else if (_userShowPreferences.ContainsKey("DriveTemperature"))
                    data.HDDTemperature.show = _userShowPreferences["DriveTemperature"]; // Backward compatibility
            }
            
            // HDD/Drive Usage - handle both new and old naming
            if (data.HDDUsage != null) {
                if (_userShowPreferences.ContainsKey("HDDUsage"))
                    data.HDDUsage.show = _userShowPreferences["HDDUsage"];
                else if (_userShowPreferences.ContainsKey("DriveUsage"))
                    data.HDDUsage.show = _userShowPreferences["DriveUsage"]; // Backward compatibility
            }
            
            // Fan speeds
            if (data.CaseFan1Speed != null && _userShowPreferences.ContainsKey("CaseFan1Speed"))
                data.CaseFan1Speed.show = _userShowPreferences["CaseFan1Speed"];
            
            if (data.CaseFan2Speed != null && _userShowPreferences.ContainsKey("CaseFan2Speed"))
                data.CaseFan2Speed.show = _userShowPreferences["CaseFan2Speed"];
            
            // Network speeds - handle both old and new naming
            if (data.UploadSpeed != null) {
                if (_userShowPreferences.ContainsKey("UploadSpeed"))
                    data.UploadSpeed.show = _userShowPreferences["UploadSpeed"];
                else if (_userShowPreferences.ContainsKey("NetworkUploadSpeed"))
                    data.UploadSpeed.show = _userShowPreferences["NetworkUploadSpeed"]; // Backward compatibility
            }
            
            if (data.DownloadSpeed != null) {
                if (_userShowPreferences.ContainsKey("DownloadSpeed"))
                    data.DownloadSpeed.show = _userShowPreferences["DownloadSpeed"];
                else if (_userShowPreferences.ContainsKey("NetworkDownloadSpeed"))
                    data.DownloadSpeed.show = _userShowPreferences["NetworkDownloadSpeed"]; // Backward compatibility
            }
        }

    }
}
