/*
 * Drives a page that shows live hardware readings, edits the custom text, picks which reading the
 * front display keeps on screen and switches between the basic, theme and lighting tabs. Whole
 * HardwareData snapshots come from a shared JSON file, read once at startup and again whenever a
 * three-second timer sees the file freshly written, and replace _hardwareData through
 * UpdateHardwareData. When the service pipe was not connected at construction, a two-second
 * polling loop also patches single fields through UpdateDisplayValues. Every bound property reads
 * _hardwareData and is refreshed by raising PropertyChanged. Lighting, display selection and show
 * preferences go to AppSettings or HardwareDataManager and are then announced through
 * HardwareDataManager, while the custom text lives in the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using N90.Client.Models;
using N90.Client.Services;
using N90.Client.Views.Components;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Client.Views.Pages
{
    public partial class N90Page : Page, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Selection value that stands for the slideshow choice rather than one fixed reading; it
        /// is the default and the fallback whenever a stored or current selection is not among the
        /// offered options.
        /// </summary>
        private const byte SlideshowSelectionValue = 0xFF;

        /// <summary>
        /// Current snapshot behind every bound property; replaced wholesale by UpdateHardwareData
        /// and patched field by field by UpdateDisplayValues.
        /// </summary>
        private HardwareData _hardwareData;
        /// <summary>
        /// Consulted on every temperature format call to pick the unit suffix.
        /// </summary>
        private readonly TemperatureUnitService _temperatureUnitService;
        private readonly HardwareMonitorService _monitorService;
        /// <summary>
        /// Loaded once in the constructor; its SelectedSensors list decides what the local polling
        /// loop asks for, and an empty list makes each poll do nothing.
        /// </summary>
        private readonly MonitorSettings _settings;
        /// <summary>
        /// Keyed by sensor name, holding the last polled value as text; each poll overwrites
        /// existing keys and never removes old ones.
        /// </summary>
        private Dictionary<string, string> _sensorValueMap;
        /// <summary>
        /// Set once by InitializeCommunication from the shared pipe state; the Loaded handler reads
        /// it to decide whether local polling starts.
        /// </summary>
        private bool _useServiceData = false;
        /// <summary>
        /// Starts true so the light and brightness handlers ignore the events raised while the
        /// Loaded handler pushes saved values into the control panels.
        /// </summary>
        private bool _isInitializingControlPanel = true;
        /// <summary>
        /// True only while RefreshDisplaySelectionOptions reconfigures the selector, so the
        /// selection-changed handler does not save the value it is being given.
        /// </summary>
        private bool _isInitializingDisplaySelection;
        /// <summary>
        /// The selection currently chosen; always either the slideshow value or one of the values
        /// in BuildDisplaySelectionDefinitions after normalization.
        /// </summary>
        private byte _displaySelectionValue = SlideshowSelectionValue;
        private bool _sensorUpdatesStarted;

        /// <summary>
        /// One entry of the display selector: the shown label, the value saved and sent to the
        /// device, and the show-preference key that decides whether the entry is offered.
        /// </summary>
        private sealed class DisplaySelectionOption
        {
            public DisplaySelectionOption(string label, byte value, string? preferenceKey)
            {
                Label = label;
                Value = value;
                PreferenceKey = preferenceKey;
            }

            public string Label { get; }

            public byte Value { get; }

            /// <summary>
            /// Null only for the slideshow entry, which is always offered and is never looked up as
            /// a preference.
            /// </summary>
            public string? PreferenceKey { get; }

            /// <summary>
            /// Lets a list control that displays items through ToString show the localized label.
            /// </summary>
            public override string ToString() => Label;
        }

        /// <summary>
        /// Holds the full table of fixed-reading choices in selector order; both the option list
        /// and NormalizeDisplaySelectionValue treat these values as the only valid non-slideshow
        /// selections.
        /// </summary>
        private static DisplaySelectionOption[] BuildDisplaySelectionDefinitions()
        {
            // A fresh array is built on each call, so the labels follow whatever LanguageHelper
            // returns at that moment and callers may keep or discard the result freely.
            return new[]
            {
                new DisplaySelectionOption(LanguageHelper.GetString("Date"), 0x00, "Date"),
                new DisplaySelectionOption(LanguageHelper.GetString("Time"), 0x01, "Time"),
                new DisplaySelectionOption(LanguageHelper.GetString("DayOfWeek"), 0x02, "Weekday"),
                new DisplaySelectionOption(LanguageHelper.GetString("CPUTemperatureLabel"), 0x10, "CPUTemperature"),
                new DisplaySelectionOption(LanguageHelper.GetString("CPUUsage"), 0x11, "CPUUsage"),
                new DisplaySelectionOption(LanguageHelper.GetString("CPUPowerLabel"), 0x12, "CPUPower"),
                new DisplaySelectionOption(LanguageHelper.GetString("CPUFanSpeed"), 0x13, "CPUFanSpeed"),
                new DisplaySelectionOption(LanguageHelper.GetString("CPUModel"), 0x14, "CPUModel"),
                new DisplaySelectionOption(LanguageHelper.GetString("GPUTemperatureLabel"), 0x20, "GPUTemperature"),
                new DisplaySelectionOption(LanguageHelper.GetString("GPUMemoryUsageLabel"), 0x21, "GPUMemoryUsage"),
                new DisplaySelectionOption(LanguageHelper.GetString("GPUPowerLabel"), 0x22, "GPUPower"),
                new DisplaySelectionOption(LanguageHelper.GetString("GPUModel"), 0x23, "GPUModel"),
                new DisplaySelectionOption(LanguageHelper.GetString("RAMUsageLabel"), 0x30, "RAMUsage"),
                new DisplaySelectionOption(LanguageHelper.GetString("AvailableRAMLabel"), 0x31, "AvailableRAM"),
                new DisplaySelectionOption(LanguageHelper.GetString("ChassisFan1Speed"), 0x40, "CaseFan1Speed"),
                new DisplaySelectionOption(LanguageHelper.GetString("ChassisFan2Speed"), 0x41, "CaseFan2Speed"),
                new DisplaySelectionOption(LanguageHelper.GetString("DriveTemperatureLabel"), 0x50, "HDDTemperature"),
                new DisplaySelectionOption(LanguageHelper.GetString("DriveUsageLabel"), 0x51, "HDDUsage"),
                new DisplaySelectionOption(LanguageHelper.GetString("NetworkUploadSpeed"), 0x60, "UploadSpeed"),
                new DisplaySelectionOption(LanguageHelper.GetString("NetworkDownloadSpeed"), 0x61, "DownloadSpeed"),
                new DisplaySelectionOption(LanguageHelper.GetString("CustomString"), 0x70, "CustomString")
            };
        }
        
        /// <summary>
        /// Order matters: the data object is filled before DataContext is set so the first binding
        /// pass finds real values, and InitializeCommunication sets _useServiceData before the
        /// Loaded handler reads it.
        /// </summary>
        public N90Page()
        {
            InitializeComponent();
            
            // Initialize temperature unit service
            _temperatureUnitService = new TemperatureUnitService();
            
            // Initialize hardware monitor service
            _monitorService = HardwareMonitorService.Instance;
            // Read only here, so changes to the sensor selection made elsewhere reach this page's
            // polling loop only when a new page is created.
            _settings = MonitorSettings.Load();
            _sensorValueMap = new Dictionary<string, string>();
            
            // Initialize with safe default values
            InitializeHardwareData();
            
            // The page binds to its own properties, so every PropertyChanged raised here updates
            // the visual tree directly.
            this.DataContext = this;
            
            // Initialize communication after UI is ready
            InitializeCommunication();
            
            // Initialize N90ControlPanel after the UI is ready
            this.Loaded += (sender, e) =>
            {
                // Runs each time the page is loaded, after the named controls exist, which is why
                // the control panels are set up here rather than in the constructor.
                try
                {
                    var settings = AppSettings.Load();
                    
                    // Raised before pushing saved values so the panels' change events are not
                    // written back to settings or sent to the device as if the user had changed
                    // them.
                    _isInitializingControlPanel = true;
                    if (N90ControlPanel != null)
                    {
                        // The stored brightness is clamped to 0–100, so a hand-edited 150 shows as
                        // 100 and -5 as 0.
                        N90ControlPanel.SetBrightness(Math.Clamp(settings.Lighting.LightBrightness, 0, 100));
                        N90ControlPanel.SetLightSwitch(settings.Lighting.LightEnabled);
                    }
                    // The theme tab carries its own panel that mirrors the same saved lighting
                    // state but has no handlers attached in the markup.
                    if (N90ControlPanelTheme != null)
                    {
                        N90ControlPanelTheme.SetBrightness(Math.Clamp(settings.Lighting.LightBrightness, 0, 100));
                        N90ControlPanelTheme.SetLightSwitch(settings.Lighting.LightEnabled);
                    }
                    // Cleared before the display selector is set up; that selector uses its own
                    // flag instead.
                    _isInitializingControlPanel = false;
                    
                    // Initialize display selection
                    InitializeDisplaySelection();
                    
                    // Fall back to local sensor updates if service is unavailable
                    if (!_useServiceData)
                    {
                        System.Console.WriteLine($"N90Page loaded: Using local sensor data as fallback. Hardware service initialized: {_monitorService.IsInitialized}, sensors discovered: {_monitorService.SensorsDiscovered}");
                        // Local polling starts only when the pipe was not connected at
                        // construction; otherwise updates come through the shared manager and the
                        // file timer.
                        StartSensorUpdates();
                    }
                    else
                    {
                        System.Console.WriteLine("N90Page loaded: Using Service data via IPC + file watcher");
                    }
                }
                catch (Exception ex)
                {
                    // Cleared in the failure path too, otherwise later user changes to light or
                    // brightness would keep being ignored.
                    _isInitializingControlPanel = false;
                    System.Console.WriteLine("初始化N90ControlPanel时出错: " + ex.Message);
                }
            };
        }
        
        /// <summary>
        /// Records the pipe state once, starts the file timer and reads the JSON file once on a
        /// pool thread; the timer runs in both the connected and the unconnected case.
        /// </summary>
        private void InitializeCommunication()
        {
            try
            {
                System.Console.WriteLine("N90Page: Initializing page data flow...");
                
                // Use shared connection from HardwareDataManager
                _useServiceData = HardwareDataManager.Instance.IsServiceConnected;
                
                // This flag is not rechecked later, so a pipe that connects after construction
                // does not change whether local polling starts.
                if (_useServiceData)
                {
                    System.Console.WriteLine("N90Page: ✅ Using shared HardwareDataManager pipe connection");
                }
                else
                {
                    System.Console.WriteLine("N90Page: ❌ Service pipe unavailable, will use file watcher as primary mechanism");
                }
                
                // Always set up file watcher
                System.Console.WriteLine("N90Page: Starting data file watcher...");
                StartDataFileWatcher();
                
                // Load initial data from JSON file
                System.Console.WriteLine("N90Page: Loading initial data from JSON...");
                // Runs off the UI thread so the file read does not block construction;
                // LoadDataFromJson marshals its UI update back through the Dispatcher.
                _ = Task.Run(async () => await LoadDataFromJson());
            }
            catch (Exception ex)
            {
                // On any failure above, local polling is chosen and the file path is still set up
                // so the page gets data either way.
                _useServiceData = false;
                System.Console.WriteLine($"N90Page: Page initialization failed: {ex.Message}");
                System.Console.WriteLine($"N90Page: Stack trace: {ex.StackTrace}");
                StartDataFileWatcher();
                _ = Task.Run(async () => await LoadDataFromJson());
            }
        }
        
        /// <summary>
        /// Reads the whole JSON file, deserializes it into HardwareData, hands it to the shared
        /// manager and then applies it to this page on the UI thread. A missing file, a file whose
        /// content is null, or any read or parse error only logs, so the page keeps its current
        /// data.
        /// </summary>
        private async Task LoadDataFromJson()
        {
            try
            {
                // Get data file path from common application data
                string dataPath = GetDataFilePath();
                System.Console.WriteLine($"N90Page: Looking for data file at: {dataPath}");
                
                // A missing file is normal before the writer has produced anything; the method
                // simply returns and the timer tries again later.
                if (System.IO.File.Exists(dataPath))
                {
                    var fileInfo = new System.IO.FileInfo(dataPath);
                    System.Console.WriteLine($"N90Page: File exists, size: {fileInfo.Length} bytes, last modified: {fileInfo.LastWriteTime:HH:mm:ss.fff}");
                    
                    string jsonContent = await System.IO.File.ReadAllTextAsync(dataPath);
                    System.Console.WriteLine($"N90Page: Read {jsonContent.Length} characters from JSON file");
                    
                    // Deserialization is by property name into HardwareData; a file holding only a
                    // JSON null yields null and is logged instead of applied.
                    var hardwareData = JsonSerializer.Deserialize<HardwareData>(jsonContent);
                    if (hardwareData != null)
                    {
                        System.Console.WriteLine($"N90Page: Successfully deserialized data - CPU Temp: {hardwareData.CPUTemperature?.value}, Time: {hardwareData.Time?.value}");
                        
                        // Also update the shared manager with this data
                        HardwareDataManager.Instance.UpdateLastKnownData(hardwareData);
                        
                        // Needed because this method also runs on a pool thread, and the bound
                        // properties and PropertyChanged must be raised on the UI thread.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            UpdateHardwareData(hardwareData);
                            System.Console.WriteLine($"N90Page: Data updated in UI at {DateTime.Now:HH:mm:ss.fff}");
                        });
                    }
                    else
                    {
                        System.Console.WriteLine("N90Page: Deserialized data is null");
                    }
                }
                else
                {
                    System.Console.WriteLine($"N90Page: Data file does not exist at {dataPath}");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"N90Page: Error loading data from JSON: {ex.Message}");
                System.Console.WriteLine($"N90Page: Stack trace: {ex.StackTrace}");
                // File doesn't exist or can't be read, continue with local updates
            }
        }

        /// <summary>
        /// Initialized with the null-forgiving operator; OnPropertyChanged still checks for
        /// subscribers before invoking.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = null!;

        /// <summary>
        /// Polls the data file with a DispatcherTimer instead of a file system watcher, so the tick
        /// and the reload start on the UI thread.
        /// </summary>
        private void StartDataFileWatcher()
        {
            // Monitor the JSON data file for changes as backup mechanism
            var fileWatcher = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            
            // The tick compares the file's last write time against now. With a 3-second interval
            // and a 5-second window each write is seen at least once: written at 10.0 with ticks
            // at 12 and 15, only the 12 tick reloads (2 s old, then 5 s, which is not below 5);
            // with ticks at 10.5 and 13.5 both reload, which just applies the same snapshot twice.
            fileWatcher.Tick += async (sender, e) =>
            {
                // Any access or parse error on a tick is logged and the timer keeps running with
                // the current data.
                try
                {
                    string dataPath = GetDataFilePath();
                    if (System.IO.File.Exists(dataPath))
                    {
                        var fileInfo = new System.IO.FileInfo(dataPath);
                        // Check if file was modified recently (less than 5 seconds ago)
                        if (DateTime.Now - fileInfo.LastWriteTime < TimeSpan.FromSeconds(5))
                        {
                            System.Console.WriteLine($"N90Page: Data file watcher detected file change at {DateTime.Now:HH:mm:ss.fff}");
                            await LoadDataFromJson();
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"N90Page: Data file watcher error: {ex.Message}");
                    // Ignore file access errors, continue with existing data
                }
            };
            
            fileWatcher.Start();
            System.Console.WriteLine("N90Page: Data file watcher started (backup mechanism)");
        }
        
        /// <summary>
        /// Builds the shared path under the common application data folder, the location the other
        /// process is read from; the directory is created on every call, which does nothing when it
        /// already exists.
        /// </summary>
        private string GetDataFilePath()
        {
            // Shared data file under common application data
            string commonDataPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                "BELVILIX", "N70");
            
            // Ensure directory exists
            System.IO.Directory.CreateDirectory(commonDataPath);
            
            return System.IO.Path.Combine(commonDataPath, "data.json");
        }
        
        #region Hardware Data Management

        /// <summary>
        /// Gives every reading a starting value with show set to true so the page has something to
        /// display before any data arrives; the date, time and weekday come from the local clock
        /// and current culture, and the custom text comes from the registry.
        /// </summary>
        private void InitializeHardwareData()
        {
            // Load CustomString from registry during initialization
            string customStringValue = LoadCustomStringFromRegistry();
            
            _hardwareData = new HardwareData
            {
                Date = new Date { value = DateTime.Now.ToString("yyyy-MM-dd"), show = true },
                Time = new Time { value = DateTime.Now.ToString("HH:mm:ss"), show = true },
                Weekday = new Weekday { value = DateTime.Now.ToString("dddd"), show = true },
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
                CustomString = new CustomString
                {
                    value = customStringValue,
                    show = true
                }
            };
        }
        
        /// <summary>
        /// Endless loop started from the Loaded handler on the UI thread, so each await resumes
        /// there; a later Loaded finds it running and starts no second loop. A normal round waits 2
        /// seconds; an exception is logged and the next round waits 5 seconds, so a failing sensor
        /// read cannot spin the loop.
        /// </summary>
        private async void StartSensorUpdates()
        {
            if (_sensorUpdatesStarted) return;
            _sensorUpdatesStarted = true;
            while (true)
            {
                try
                {
                    await UpdateSelectedSensors();
                    await Task.Delay(2000);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"传感器更新错误: {ex.Message}");
                    await Task.Delay(5000); // 错误后等待5秒
                }
            }
        }
        
        /// <summary>
        /// Polls only the sensors listed in the settings; a null or empty list returns at once
        /// without touching the map, the UI or the device.
        /// </summary>
        private async Task UpdateSelectedSensors()
        {
            if (_settings.SelectedSensors == null || _settings.SelectedSensors.Count == 0)
            {
                return;
            }
            
        // Values arrive as a name-to-float map; the names decide which displayed field each value
        // updates.
        var values = _monitorService.GetSelectedValues(_settings.SelectedSensors);
            
        // Update sensor value map
        foreach (var kvp in values)
        {
            // Stored as text in the map using the current culture's default float format.
            _sensorValueMap[kvp.Key] = kvp.Value.ToString();
        }
        
            // Update UI data
            await Dispatcher.InvokeAsync(() =>
            {
                // The UI fields are updated before the same values are sent on through
                // HardwareDataManager; the send has its own catch so a failed send only logs.
                UpdateDisplayValues(values);
                
                // Send selected sensor data to HardwareDataManager via HID
                SendSelectedDataToHID(values);
            });
        }
        
        /// <summary>
        /// Routes each polled value to a field by testing substrings of its lowercased name. Tests
        /// run in order and the first match wins, so changing or adding a test can move a name to
        /// another field; names that match none are ignored, and drive and network fields are never
        /// touched here.
        /// </summary>
        private void UpdateDisplayValues(Dictionary<string, float> values)
        {
            foreach (var kvp in values)
            {
                string sensorName = kvp.Key.ToLower();
                float value = kvp.Value;
                
                // 根据传感器名称更新对应的UI值
                if (sensorName.Contains("temperature") && sensorName.Contains("cpu"))
                {
                    _hardwareData.CPUTemperature.value = value;
                    OnPropertyChanged(nameof(CPUTemperatureValue));
                }
                else if (sensorName.Contains("temperature") && sensorName.Contains("gpu"))
                {
                    _hardwareData.GPUTemperature.value = value;
                    OnPropertyChanged(nameof(GPUTemperatureValue));
                }
                else if (sensorName.Contains("usage") && sensorName.Contains("cpu"))
                {
                    _hardwareData.CPUUsage.value = value;
                    OnPropertyChanged(nameof(CPUUsageValue));
                }
                else if (sensorName.Contains("usage") && sensorName.Contains("memory") && !sensorName.Contains("gpu"))
                {
                    _hardwareData.RAMUsage.value = value;
                    OnPropertyChanged(nameof(RAMUsageValue));
                }
                else if (sensorName.Contains("usage") && sensorName.Contains("gpu"))
                {
                    _hardwareData.GPUMemoryUsage.value = value;
                    OnPropertyChanged(nameof(GPUMemoryUsageValue));
                }
                else if (sensorName.Contains("power") && sensorName.Contains("cpu"))
                {
                    _hardwareData.CPUPower.value = value;
                    OnPropertyChanged(nameof(CPUPowerValue));
                }
                else if (sensorName.Contains("power") && sensorName.Contains("gpu"))
                {
                    _hardwareData.GPUPower.value = value;
                    OnPropertyChanged(nameof(GPUPowerValue));
                }
                else if (sensorName.Contains("fan") && sensorName.Contains("cpu"))
                {
                    _hardwareData.CPUFanSpeed.value = value;
                    OnPropertyChanged(nameof(CPUFanSpeedValue));
                }
                else if (sensorName.Contains("fan") && sensorName.Contains("case"))
                {
                    // A case fan name must also contain 1 or 2 to land anywhere; any other case
                    // fan name changes nothing.
                    if (sensorName.Contains("1"))
                    {
                        _hardwareData.CaseFan1Speed.value = value;
                        OnPropertyChanged(nameof(CaseFan1SpeedValue));
                    }
                    else if (sensorName.Contains("2"))
                    {
                        _hardwareData.CaseFan2Speed.value = value;
                        OnPropertyChanged(nameof(CaseFan2SpeedValue));
                    }
                }
            }
        }
        
        /// <summary>
        /// Copies the float map into an object map, which is the shape SendSelectedSensorData
        /// takes, and logs instead of throwing on failure.
        /// </summary>
        private async Task SendSelectedDataToHID(Dictionary<string, float> values)
        {
            try
            {
                var sensorData = new Dictionary<string, object>();
                foreach (var kvp in values)
                {
                    sensorData[kvp.Key] = kvp.Value;
                }
                
                await HardwareDataManager.Instance.SendSelectedSensorData(sensorData);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"发送HID数据错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Replaces the whole snapshot with newData and then raises change notices for every value
        /// and show property, so bindings re-read all of them; a null argument leaves the page
        /// unchanged.
        /// </summary>
        public void UpdateHardwareData(HardwareData? newData)
        {
            if (newData != null)
            {
                // Preserve the current CustomString value before replacing _hardwareData
                // because socket data doesn't contain CustomString (it's GUI-only)
                string? currentCustomString = _hardwareData?.CustomString?.value;
                
                // The previous custom text was read into currentCustomString before this swap,
                // because the incoming snapshot may not carry it.
                _hardwareData = newData;
                
                // Only preserve the CustomString if we have a valid current value
                // Don't overwrite valid values with empty ones
                if (_hardwareData.CustomString != null)
                {
                    // An existing non-empty text always wins: current "Hello" with incoming ""
                    // keeps "Hello"; current "" with incoming "" falls back to the registry. When
                    // the incoming CustomString object itself is null nothing is kept and
                    // CustomStringValue later returns the registry value.
                    if (!string.IsNullOrEmpty(currentCustomString))
                    {
                        _hardwareData.CustomString.value = currentCustomString;
                    }
                    else if (string.IsNullOrEmpty(_hardwareData.CustomString.value))
                    {
                        // Only try to load from registry if we don't have a current value
                        _hardwareData.CustomString.value = LoadCustomStringFromRegistry();
                    }
                }
                
                // 通知所有属性更改
                OnPropertyChanged(nameof(DateValue));
                // Every value property is named explicitly; a new bound property must be added to
                // this list or it will not refresh after a snapshot swap.
                OnPropertyChanged(nameof(TimeValue));
                OnPropertyChanged(nameof(WeekdayValue));
                OnPropertyChanged(nameof(CPUModelValue));
                OnPropertyChanged(nameof(GPUModelValue));
                OnPropertyChanged(nameof(CustomStringValue));
                OnPropertyChanged(nameof(CPUTemperatureValue));
                OnPropertyChanged(nameof(CPUUsageValue));
                OnPropertyChanged(nameof(CPUPowerValue));
                OnPropertyChanged(nameof(CPUFanSpeedValue));
                OnPropertyChanged(nameof(GPUTemperatureValue));
                OnPropertyChanged(nameof(GPUMemoryUsageValue));
                OnPropertyChanged(nameof(GPUPowerValue));
                OnPropertyChanged(nameof(RAMUsageValue));
                OnPropertyChanged(nameof(UsedRAMValue));
                OnPropertyChanged(nameof(DriveTemperatureValue));
                OnPropertyChanged(nameof(DriveUsageValue));
                OnPropertyChanged(nameof(CaseFan1SpeedValue));
                OnPropertyChanged(nameof(CaseFan2SpeedValue));
                OnPropertyChanged(nameof(NetworkUploadSpeedValue));
                OnPropertyChanged(nameof(NetworkDownloadSpeedValue));
                
                // Also update show status bindings
                OnPropertyChanged(nameof(DateShowStatus));
                OnPropertyChanged(nameof(TimeShowStatus));
                OnPropertyChanged(nameof(WeekdayShowStatus));
                OnPropertyChanged(nameof(CPUModelShowStatus));
                OnPropertyChanged(nameof(GPUModelShowStatus));
                OnPropertyChanged(nameof(CustomStringShowStatus));
                OnPropertyChanged(nameof(CPUTemperatureShowStatus));
                OnPropertyChanged(nameof(CPUUsageShowStatus));
                OnPropertyChanged(nameof(CPUPowerShowStatus));
                OnPropertyChanged(nameof(CPUFanSpeedShowStatus));
                OnPropertyChanged(nameof(GPUTemperatureShowStatus));
                OnPropertyChanged(nameof(GPUMemoryUsageShowStatus));
                OnPropertyChanged(nameof(GPUPowerShowStatus));
                OnPropertyChanged(nameof(RAMUsageShowStatus));
                OnPropertyChanged(nameof(UsedRAMShowStatus));
                OnPropertyChanged(nameof(DriveTemperatureShowStatus));
                OnPropertyChanged(nameof(DriveUsageShowStatus));
                OnPropertyChanged(nameof(CaseFan1SpeedShowStatus));
                OnPropertyChanged(nameof(CaseFan2SpeedShowStatus));
                OnPropertyChanged(nameof(NetworkUploadSpeedShowStatus));
                OnPropertyChanged(nameof(NetworkDownloadSpeedShowStatus));
            }
        }
        
        #endregion
        
        #region Data Properties
        
        // Date and time properties
        public string DateValue => _hardwareData?.Date?.value ?? "--";
        /// <summary>
        /// Each text property falls back to two dashes when the snapshot, the item or its value is
        /// missing.
        /// </summary>
        public string TimeValue => _hardwareData?.Time?.value ?? "--";
        public string WeekdayValue => _hardwareData?.Weekday?.value ?? "--";
        
        // Model properties
        public string CPUModelValue => _hardwareData?.CPUModel?.value ?? "--";
        public string GPUModelValue => _hardwareData?.GPUModel?.value ?? "--";
        
        /// <summary>
        /// Reading this property can hit the registry: an empty or null stored value is reloaded,
        /// copied into the snapshot without a change notice, and returned as an empty string if the
        /// registry has nothing either.
        /// </summary>
        public string CustomStringValue 
        { 
            get 
            {
                // First try to get from _hardwareData
                string? currentValue = _hardwareData?.CustomString?.value;
                
                // If _hardwareData has empty/null value, try loading from registry
                if (string.IsNullOrEmpty(currentValue))
                {
                    currentValue = LoadCustomStringFromRegistry();
                    
                    // Update _hardwareData if registry had a value
                    if (_hardwareData?.CustomString != null && !string.IsNullOrEmpty(currentValue))
                    {
                        _hardwareData.CustomString.value = currentValue;
                    }
                }
                
                return currentValue ?? "";
            }
            // Only acts when the text really differs, so setting the same text again neither
            // writes the registry nor sends to the device; a snapshot without a CustomString
            // object gets one, so the text is kept.
            set
            {
                if (_hardwareData != null && _hardwareData.CustomString?.value != value)
                {
                    _hardwareData.CustomString ??= new CustomString();
                    _hardwareData.CustomString.value = value;
                    // The UI is notified first, then the registry write happens on the UI thread,
                    // and the device update goes to a pool thread where failures only log.
                    OnPropertyChanged(nameof(CustomStringValue));
                    
                    // Save raw string to Windows registry
                    SaveCustomStringToRegistry(value);
                    
                    // Send updated string to device
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await HardwareDataManager.Instance.SendCustomStringUpdate(value);
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine($"Failed to update custom string: {ex.Message}");
                        }
                    });
                }
            }
        }

        // Temperature properties
        public string CPUTemperatureValue => FormatTemperature(_hardwareData?.CPUTemperature?.value);
        /// <summary>
        /// The three temperature properties share FormatTemperature; DriveTemperature reads the
        /// HDDTemperature field.
        /// </summary>
        public string GPUTemperatureValue => FormatTemperature(_hardwareData?.GPUTemperature?.value);
        public string DriveTemperatureValue => FormatTemperature(_hardwareData?.HDDTemperature?.value);

        // Usage percentage properties
        public string CPUUsageValue => FormatPercentage(_hardwareData?.CPUUsage?.value);
        /// <summary>
        /// All usage properties share one percentage format; DriveUsage reads the HDDUsage field.
        /// </summary>
        public string GPUMemoryUsageValue => FormatPercentage(_hardwareData?.GPUMemoryUsage?.value);
        public string RAMUsageValue => FormatPercentage(_hardwareData?.RAMUsage?.value);
        public string DriveUsageValue => FormatPercentage(_hardwareData?.HDDUsage?.value);

        // Power properties
        public string CPUPowerValue => FormatPower(_hardwareData?.CPUPower?.value);
        public string GPUPowerValue => FormatPower(_hardwareData?.GPUPower?.value);

        // Fan speed properties
        public string CPUFanSpeedValue => FormatFanSpeed(_hardwareData?.CPUFanSpeed?.value);
        /// <summary>
        /// Fan speeds use the only formatter here that rounds instead of truncating.
        /// </summary>
        public string CaseFan1SpeedValue => FormatFanSpeed(_hardwareData?.CaseFan1Speed?.value);
        public string CaseFan2SpeedValue => FormatFanSpeed(_hardwareData?.CaseFan2Speed?.value);

        // Memory properties
        public string UsedRAMValue => FormatMemory(_hardwareData?.AvailableRAM?.value);

        // Network properties
        public string NetworkUploadSpeedValue => FormatSpeed(_hardwareData?.UploadSpeed?.value);
        /// <summary>
        /// Both network properties pass the float field to FormatSpeed, which takes a double and
        /// converts it implicitly.
        /// </summary>
        public string NetworkDownloadSpeedValue => FormatSpeed(_hardwareData?.DownloadSpeed?.value);

        // Show status properties - maps backend show flags directly to UI visibility
        public System.Windows.Visibility DateShowStatus => 
            (_hardwareData?.Date?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Each ShowStatus property maps the item's show flag to Visible or Collapsed, and treats a
        /// missing snapshot or item as hidden.
        /// </summary>
        public System.Windows.Visibility TimeShowStatus => 
            (_hardwareData?.Time?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility WeekdayShowStatus => 
            (_hardwareData?.Weekday?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CPUModelShowStatus => 
            (_hardwareData?.CPUModel?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility GPUModelShowStatus => 
            (_hardwareData?.GPUModel?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CustomStringShowStatus => 
            (_hardwareData?.CustomString?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CPUTemperatureShowStatus => 
            (_hardwareData?.CPUTemperature?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CPUUsageShowStatus => 
            (_hardwareData?.CPUUsage?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CPUPowerShowStatus => 
            (_hardwareData?.CPUPower?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CPUFanSpeedShowStatus => 
            (_hardwareData?.CPUFanSpeed?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility GPUTemperatureShowStatus => 
            (_hardwareData?.GPUTemperature?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility GPUMemoryUsageShowStatus => 
            (_hardwareData?.GPUMemoryUsage?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility GPUPowerShowStatus => 
            (_hardwareData?.GPUPower?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility RAMUsageShowStatus => 
            (_hardwareData?.RAMUsage?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility UsedRAMShowStatus => 
            (_hardwareData?.AvailableRAM?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility DriveTemperatureShowStatus => 
            (_hardwareData?.HDDTemperature?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility DriveUsageShowStatus => 
            (_hardwareData?.HDDUsage?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CaseFan1SpeedShowStatus => 
            (_hardwareData?.CaseFan1Speed?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility CaseFan2SpeedShowStatus => 
            (_hardwareData?.CaseFan2Speed?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility NetworkUploadSpeedShowStatus => 
            (_hardwareData?.UploadSpeed?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility NetworkDownloadSpeedShowStatus => 
            (_hardwareData?.DownloadSpeed?.show ?? false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        
        #endregion
        
        #region Formatting Methods
        
        /// <summary>
        /// A missing value shows as 0°C whatever the unit setting. Otherwise the unit setting is
        /// re-read on every call and only decides the suffix; the number itself is printed as
        /// received, truncated toward zero, so 65.9 gives 65 and -3.7 gives -3.
        /// </summary>
        private string FormatTemperature(float? value)
        {
            if (value == null) return "0°C";
            
            // Apply temperature unit setting from configuration
            _temperatureUnitService.ApplyTemperatureUnitSetting();
            string unit = _temperatureUnitService.UseFahrenheit ? "°F" : "°C";
            
            // Truncate to integer without rounding
            return $"{Math.Truncate(value.Value)}{unit}";
        }
        
        /// <summary>
        /// Cuts to one decimal by scaling by ten and truncating: 45.67 becomes 456.7, then 456,
        /// then 45.6, shown as 45.6%; a missing value shows as 0.0%.
        /// </summary>
        private string FormatPercentage(float? value)
        {
            if (value == null) return "0.0%";
            // Truncate to 1 decimal place without rounding
            float truncated = (float)(Math.Truncate(value.Value * 10) / 10.0);
            return $"{truncated:F1}%";
        }
        
        /// <summary>
        /// Same one-decimal truncation as percentages with a W suffix: 87.99 gives 87.9W.
        /// </summary>
        private string FormatPower(float? value)
        {
            if (value == null) return "0.0W";
            // Truncate to 1 decimal place without rounding
            float truncated = (float)(Math.Truncate(value.Value * 10) / 10.0);
            return $"{truncated:F1}W";
        }
        
        /// <summary>
        /// F0 formatting rounds to the nearest whole number, so 1234.6 shows as 1235 RPM and 1234.4
        /// as 1234 RPM.
        /// </summary>
        private string FormatFanSpeed(float? value)
        {
            if (value == null) return "0 RPM";
            return $"{value.Value:F0} RPM";
        }
        
        /// <summary>
        /// Same one-decimal truncation with a GB suffix: 7.96 gives 7.9 GB.
        /// </summary>
        private string FormatMemory(float? value)
        {
            if (value == null) return "0.0 GB";
            // Truncate to 1 decimal place without rounding
            float truncated = (float)(Math.Truncate(value.Value * 10) / 10.0);
            return $"{truncated:F1} GB"; 
        }
        
        /// <summary>
        /// The suffixes treat the value as KB/s. From 1024 up it is divided by 1024 and truncated
        /// to one decimal, so 2560 gives 2.5 MB/s; below that it stays in KB, so 1023.99 gives
        /// 1023.9 KB/s.
        /// </summary>
        private string FormatSpeed(double? value)
        {
            if (value == null) return "0.0 KB/s";
            
            if (value >= 1024)
            {
                double truncatedMB = Math.Truncate(value.Value / 1024 * 10) / 10.0;
                return $"{truncatedMB:F1} MB/s";
            }
            else
            {
                double truncatedKB = Math.Truncate(value.Value * 10) / 10.0;
                return $"{truncatedKB:F1} KB/s";
            }
        }
        
        #endregion

        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given; every call in
        /// this file passes the name explicitly through nameof.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Opens the input dialog with the current text; only a confirmed, non-blank entry is
        /// applied, so the dialog cannot clear the custom text, and applying goes through the
        /// property setter that saves and sends it.
        /// </summary>
        private void CustomStringButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Use the InputDialog with current value
                InputDialog.Show("Edit Custom String", CustomStringValue, (isConfirmed, inputText) =>
                {
                    if (isConfirmed && !string.IsNullOrWhiteSpace(inputText))
                    {
                        // Update CustomStringValue - it will automatically process and send to hardware
                        CustomStringValue = inputText;
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Dialog loading failed: {ex.Message}\n\nError logged to N90_Error.log in Documents folder", 
                              "Error", 
                              MessageBoxButton.OK, 
                              MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Skips events raised while the Loaded handler restores saved state. Otherwise the change
        /// is saved and announced on a pool thread so the UI does not wait on file or pipe work.
        /// </summary>
        private void N90ControlPanel_LightSwitchChanged(object sender, LightSwitchEventArgs e)
        {
            // Ignore events during initialization
            if (_isInitializingControlPanel)
                return;
                
            // Handle light switch event
            System.Console.WriteLine($"Running Light switched {(e.IsOn ? "ON" : "OFF")}");
            _ = Task.Run(async () =>
            {
                try
                {
                    // Settings are loaded fresh, changed and saved before the path is sent, so the
                    // receiver reads the file with the new value in it.
                    var settings = AppSettings.Load();
                    settings.Lighting.LightEnabled = e.IsOn;
                    settings.Save();
                    await HardwareDataManager.Instance.SendConfigurationChanged(AppSettings.GetSettingsPath());
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"保存灯光开关失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Follows the same guard, save and announce sequence as the light switch, clamping the
        /// brightness to 0–100 before saving.
        /// </summary>
        private void N90ControlPanel_BrightnessChanged(object sender, BrightnessChangedEventArgs e)
        {
            // Ignore events during initialization
            if (_isInitializingControlPanel)
                return;
                
            // Handle brightness change event
            System.Console.WriteLine($"亮度已更改为: {e.Brightness}%");
            _ = Task.Run(async () =>
            {
                try
                {
                    var settings = AppSettings.Load();
                    settings.Lighting.LightBrightness = Math.Clamp(e.Brightness, 0, 100);
                    settings.Save();
                    await HardwareDataManager.Instance.SendConfigurationChanged(AppSettings.GetSettingsPath());
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"保存亮度设置失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Reads the saved selection, normalizes it and builds the selector, saving and sending the
        /// slideshow when the saved reading is hidden now; called from the Loaded handler after
        /// the control panel has been set up.
        /// </summary>
        private void InitializeDisplaySelection()
        {
            var settings = AppSettings.Load();
            _displaySelectionValue = NormalizeDisplaySelectionValue(settings.DisplaySelectionValue);
            if (RefreshDisplaySelectionOptions())
            {
                _ = SaveDisplaySelectionAsync();
            }
        }

        /// <summary>
        /// Keeps only the low byte and accepts it if it is the slideshow value or a defined option;
        /// anything else becomes slideshow. For example 0x110 becomes 0x10 and stays, -1 becomes
        /// 0xFF (slideshow), and 0x2C is not defined and so becomes slideshow.
        /// </summary>
        private static byte NormalizeDisplaySelectionValue(int displaySelectionValue)
        {
            var selectionValue = (byte)(displaySelectionValue & 0xFF);
            if (selectionValue == SlideshowSelectionValue)
            {
                return selectionValue;
            }

            return BuildDisplaySelectionDefinitions().Any(option => option.Value == selectionValue)
                ? selectionValue
                : SlideshowSelectionValue;
        }

        /// <summary>
        /// Slideshow is always first, followed by each defined reading whose show preference is on,
        /// in table order; RefreshDisplaySelectionOptions relies on index 0 being slideshow.
        /// </summary>
        private List<DisplaySelectionOption> BuildDisplaySelectionOptions()
        {
            var options = new List<DisplaySelectionOption>
            {
                new(LanguageHelper.GetString("SlideshowOption"), SlideshowSelectionValue, null)
            };

            foreach (var definition in BuildDisplaySelectionDefinitions())
            {
                // The null-forgiving operator is sound here because every entry in the definition
                // table has a preference key; only the slideshow entry has none.
                if (HardwareDataManager.Instance.GetUserShowPreference(definition.PreferenceKey!))
                {
                    options.Add(definition);
                }
            }

            return options;
        }

        /// <summary>
        /// Rebuilds the selector from the current show preferences and returns true when the
        /// current selection had to fall back to slideshow, so the caller knows to persist it.
        /// Returns false without doing anything if the control panel does not exist.
        /// </summary>
        private bool RefreshDisplaySelectionOptions()
        {
            if (N90ControlPanel == null)
            {
                return false;
            }

            var options = BuildDisplaySelectionOptions();
            var selectedOption = options.FirstOrDefault(option => option.Value == _displaySelectionValue);
            bool selectionChanged = false;

            // The selected reading was hidden by its preference: fall back to slideshow, which is
            // guaranteed to be options[0].
            if (selectedOption == null)
            {
                _displaySelectionValue = SlideshowSelectionValue;
                selectedOption = options[0];
                selectionChanged = true;
            }

            N90ControlPanel.SetDisplaySelectionVisible(true);
            // Set around the configure call so the change event it raises is ignored rather than
            // saved as a user choice.
            _isInitializingDisplaySelection = true;
            N90ControlPanel.ConfigureDisplaySelection(options, selectedOption);
            _isInitializingDisplaySelection = false;

            return selectionChanged;
        }

        /// <summary>
        /// Saves the selection to settings first, then sends the selection value and the settings
        /// path, so a receiver that rereads the file sees the new value.
        /// </summary>
        private async Task SaveDisplaySelectionAsync()
        {
            var settings = AppSettings.Load();
            settings.DisplaySelectionValue = _displaySelectionValue;
            settings.Save();
            await HardwareDataManager.Instance.SendDisplaySelectionChanged(_displaySelectionValue);
            await HardwareDataManager.Instance.SendConfigurationChanged(AppSettings.GetSettingsPath());
            // X2 prints the byte as two hex digits, so 0x10 logs as 0x10 and slideshow as 0xFF.
            System.Console.WriteLine($"Display selection saved: 0x{_displaySelectionValue:X2}");
        }

        /// <summary>
        /// Called after any show preference changes; it only saves when hiding an item forced the
        /// selection back to slideshow.
        /// </summary>
        private async Task RefreshDisplaySelectionAfterPreferenceChangeAsync()
        {
            var selectionChanged = RefreshDisplaySelectionOptions();
            if (selectionChanged)
            {
                await SaveDisplaySelectionAsync();
            }
        }

        /// <summary>
        /// Ignores events raised while the selector is being reconfigured and items that are not
        /// display options; the try/catch keeps an exception in this async void handler from
        /// escaping to the dispatcher.
        /// </summary>
        private async void N90ControlPanel_DisplaySelectionChanged(object sender, DisplaySelectionChangedEventArgs e)
        {
            if (_isInitializingDisplaySelection || e.SelectedItem is not DisplaySelectionOption option)
            {
                return;
            }

            try
            {
                _displaySelectionValue = option.Value;
                await SaveDisplaySelectionAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"保存显示项选择失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Flips the show preference named by the button's CommandParameter, then refreshes the
        /// selector so a hidden reading cannot stay selected; clicks from other senders or without
        /// a string parameter do nothing.
        /// </summary>
        private async void StatusIndicator_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.CommandParameter is string dataType)
            {
                // Toggle the current state
                bool currentState = HardwareDataManager.Instance.GetUserShowPreference(dataType);
                bool newState = !currentState;
                
                // Update HardwareDataManager state (true = show, false = hide)
                HardwareDataManager.Instance.SetUserShowPreference(dataType, newState);
                await RefreshDisplaySelectionAfterPreferenceChangeAsync();
                
                System.Console.WriteLine($"Toggled {dataType} show state to: {newState}");
            }
        }

        /// <summary>
        /// Stores the checked state under the mapped preference name, then refreshes the selector
        /// in the same way as the click handler.
        /// </summary>
        private async void StatusIndicator_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            // Map n90page indicator names to MainWindow naming convention
            string mappedDataType = MapDataTypeToMainWindowConvention(e.DataType);
            
            // Update the state using HardwareDataManager (true = show, false = hide)
            HardwareDataManager.Instance.SetUserShowPreference(mappedDataType, e.IsChecked);
            await RefreshDisplaySelectionAfterPreferenceChangeAsync();
            
            System.Console.WriteLine($"StatusIndicator: {e.DataType} -> {mappedDataType} changed to: {e.IsChecked}");
        }
        
        /// <summary>
        /// Most names pass through unchanged; five page names are stored under different preference
        /// keys, and any unknown name is returned as given.
        /// </summary>
        private string MapDataTypeToMainWindowConvention(string n90PageDataType)
        {
            // Map from n90page.xaml CommandParameter names to MainWindow database field names
            return n90PageDataType switch
            {
                "Date" => "Date",
                "Time" => "Time", 
                "Weekday" => "Weekday",
                "CPUModel" => "CPUModel",
                "GPUModel" => "GPUModel",
                "CustomString" => "CustomString",
                "CPUTemperature" => "CPUTemperature",
                "CPUUsage" => "CPUUsage",
                "CPUPower" => "CPUPower",
                "CPUFanSpeed" => "CPUFanSpeed",
                "GPUTemperature" => "GPUTemperature",
                "GPUMemoryUsage" => "GPUMemoryUsage",
                "GPUPower" => "GPUPower",
                "RAMUsage" => "RAMUsage",
                "CaseFan1Speed" => "CaseFan1Speed",
                "CaseFan2Speed" => "CaseFan2Speed",
                "UsedRAM" => "AvailableRAM",  // Special mapping: UsedRAM -> AvailableRAM
                "DriveTemperature" => "HDDTemperature",  // Special mapping
                "DriveUsage" => "HDDUsage",  // Special mapping
                "NetworkUploadSpeed" => "UploadSpeed",  // Special mapping
                "NetworkDownloadSpeed" => "DownloadSpeed",  // Special mapping
                _ => n90PageDataType  // No mapping needed for most
            };
        }

        private void UpdateStatusIndicators()
        {
        }

        #region Tab Navigation

        /// <summary>
        /// Collapses every content area and resets every tab to its inactive style first, so
        /// exactly one tab is shown as active afterwards; a sender that is not a Button is ignored.
        /// </summary>
        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clickedButton)
                return;

            // 隐藏所有内容
            BasicParametersContent.Visibility = Visibility.Collapsed;
            ThemeContent.Visibility = Visibility.Collapsed;
            LightingContent.Visibility = Visibility.Collapsed;

            // 重置所有按钮样式为非激活状态
            BasicParametersTab.Style = (Style)FindResource("LeftInactiveTabButtonStyle");
            // The basic tab uses the left-hand styles and the other two tabs use the right-hand
            // ones, both when active and when inactive.
            ThemeTab.Style = (Style)FindResource("RightInactiveTabButtonStyle");
            LightingTab.Style = (Style)FindResource("RightInactiveTabButtonStyle");

            // 根据点击的按钮设置样式和显示对应内容
            if (clickedButton == BasicParametersTab)
            {
                BasicParametersTab.Style = (Style)FindResource("LeftActiveTabButtonStyle");
                BasicParametersContent.Visibility = Visibility.Visible;
            }
            else if (clickedButton == ThemeTab)
            {
                ThemeTab.Style = (Style)FindResource("RightActiveTabButtonStyle");
                ThemeContent.Visibility = Visibility.Visible;
            }
            else if (clickedButton == LightingTab)
            {
                LightingTab.Style = (Style)FindResource("RightActiveTabButtonStyle");
                LightingContent.Visibility = Visibility.Visible;
                
                // 首次切换到灯光面板时加载LightingPage
                if (LightingFrame.Content == null)
                {
                    // The lighting page is created on the first visit only and then kept in the
                    // frame, so it keeps its state across tab switches.
                    LightingFrame.Navigate(new LightingPage());
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the stored text or an empty string when the value is missing, is not a string,
        /// or the key cannot be opened.
        /// </summary>
        private string LoadCustomStringFromRegistry()
        {
            try
            {
                // CreateSubKey opens or creates the key under HKLM with write access, so a process
                // without those rights throws here and the catch returns an empty string.
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\SystemMonitor\\HardwareDisplay"))
                {
                    return key.GetValue("CustomStringValue", "") as string ?? "";
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error loading CustomString from registry: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Writes null as an empty string; failures are only logged, so the in-memory text can
        /// differ from what is stored.
        /// </summary>
        private void SaveCustomStringToRegistry(string? value)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\SystemMonitor\\HardwareDisplay"))
                {
                    key.SetValue("CustomStringValue", value ?? "");
                    System.Console.WriteLine($"CustomString saved to registry: \"{value}\"");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error saving CustomString to registry: {ex.Message}");
            }
        }
    }
}
