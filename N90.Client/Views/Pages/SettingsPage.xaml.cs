/*
 * Fills the hardware sensor drop-downs from the shared HardwareMonitorService, restores saved
 * selections into them, and pushes every change to the background service through
 * HardwareDataManager. On each Loaded event it reloads AppSettings from disk and applies the
 * auto-start, language and temperature-unit state. It then builds the sensor lists at once when
 * the monitor service is ready, or awaits initialization and discovery first. _appSettings is the
 * one in-memory copy that the selection handlers, the fallback defaults and the save button all
 * write to, and _isLoadingSettings must be raised around any programmatic selection so the
 * handlers do not treat it as a user choice. Avatar handling copies a picked image to a fixed
 * per-user file and raises a static event so listeners elsewhere can reload it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using N90.Client.Models;
using N90.Client.Services;
using N90.Client.Views.Components;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Client.Views.Pages
{
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Holds the Celsius/Fahrenheit choice; it is updated when the page loads, when Save is
        /// clicked and when the Fahrenheit indicator reports a change.
        /// </summary>
        private readonly TemperatureUnitService _temperatureUnitService;
        /// <summary>
        /// Reads the current language when the page loads and receives the new one when the
        /// language box changes.
        /// </summary>
        private readonly LanguageService _languageService;
        private readonly StartupService _startupService;
        /// <summary>
        /// Shared monitor instance; its IsReady, IsInitialized and SensorsDiscovered flags decide
        /// whether the sensor lists are built at once or only after awaiting the service.
        /// </summary>
        private readonly HardwareMonitorService _monitorService;

        /// <summary>
        /// Working copy that every sensor handler and default-selection step writes into; it
        /// reaches disk only when Save is clicked, and it is replaced by a fresh load on every
        /// Loaded event, which drops any unsaved changes.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Set after the sensor drop-downs have been filled once, so later Loaded events only
        /// reapply saved choices instead of rebuilding the lists.
        /// </summary>
        private bool _sensorsUILoaded = false;
        /// <summary>
        /// While true, the selection-change handlers return early; it is raised around every
        /// programmatic selection so that restoring saved values neither writes back into settings
        /// nor resends the selection to the service.
        /// </summary>
        private bool _isLoadingSettings = false;

        /// <summary>
        /// Per-user folder under the roaming application-data directory; it is created on the first
        /// upload if it is missing.
        /// </summary>
        private readonly string _avatarFolder;
        /// <summary>
        /// Fixed file name for the avatar: an upload always overwrites it and a delete removes it,
        /// so at most one custom avatar exists.
        /// </summary>
        private readonly string _avatarFilePath;

        /// <summary>
        /// Static so that any settings page instance can notify listeners that live outside it; the
        /// sender is the page and the args are empty. A static event keeps a reference to each
        /// subscriber until that subscriber removes its handler.
        /// </summary>
        public static event EventHandler AvatarUpdated;

        public SettingsPage()
        {
            // Must run first, because the named controls used by the steps below and by the Loaded
            // handlers are created here.
            InitializeComponent();

            _temperatureUnitService = new TemperatureUnitService();
            _languageService = new LanguageService();
            _startupService = new StartupService("N90HardwareMonitor");
            _monitorService = HardwareMonitorService.Instance;
            // Initial load so _appSettings is never null before Loaded fires; LoadPageSettings
            // replaces it with a fresh load anyway.
            _appSettings = AppSettings.Load();

            _avatarFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
              "N90HardwareMonitor", "Avatars");

            _avatarFilePath = Path.Combine(_avatarFolder, "user_avatar.png");

            // 初始化所有CustomComboBox
            InitializeCustomComboBoxes();

            // WPF can raise Loaded again each time the page is shown, so settings are reread from
            // disk on every appearance. Handlers run in subscription order, so settings are
            // applied before the avatar is loaded.
            this.Loaded += (sender, e) =>
            {
                // 页面加载时从本地文件读取设置
                LoadPageSettings();
            };

            // 页面加载时加载头像
            this.Loaded += (sender, e) => { LoadAvatar(); };
        }

        /// <summary>
        /// Shows the saved avatar if the file exists. Otherwise, or on any failure to open or
        /// decode the file, it shows the packaged default image.
        /// </summary>
        private void LoadAvatar()
        {
            try
            {
                if (File.Exists(_avatarFilePath))
                {
                    // FileShare.ReadWrite lets this open succeed even while another handle has the
                    // file open for reading or writing.
                    using (var stream = new FileStream(_avatarFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // 关键点：直接使用文件流，而不是路径
                        bitmap.StreamSource = stream;
                        // 确保图片在加载后被缓存到内存中
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        // With CacheOption OnLoad, EndInit decodes the whole image now, so the
                        // using block can close the stream right after and the file is not left
                        // locked; that is what lets a later upload overwrite it or a delete remove
                        // it.
                        bitmap.EndInit();
                        bitmap.Freeze(); // 冻结 Freezable 对象以提高跨线程性能
                        AvatarImage.Source = bitmap;
                        // Returning inside the using block still disposes the stream, and it skips
                        // the default-image code below.
                        return;
                    }
                }

                // 文件不存在时使用默认头像
                var defaultBitmap = new BitmapImage();
                defaultBitmap.BeginInit();
                // The pack URI resolves the default image from the application's own resources, so
                // it does not depend on the working directory.
                defaultBitmap.UriSource = new Uri("pack://application:,,,/Resources/Images/img12.png", UriKind.Absolute);
                defaultBitmap.CacheOption = BitmapCacheOption.OnLoad;
                defaultBitmap.EndInit();
                defaultBitmap.Freeze();
                AvatarImage.Source = defaultBitmap;
            }
            catch (Exception)
            {
                // 发生异常时确保显示默认头像
                var defaultBitmap = new BitmapImage();
                // Same default as above, so a missing, unreadable or undecodable file all end with
                // a visible image.
                defaultBitmap.BeginInit();
                defaultBitmap.UriSource = new Uri("pack://application:,,,/Resources/Images/img12.png", UriKind.Absolute);
                defaultBitmap.CacheOption = BitmapCacheOption.OnLoad;
                defaultBitmap.EndInit();
                defaultBitmap.Freeze();
                AvatarImage.Source = defaultBitmap;
            }
        }

        /// <summary>
        /// Opens a file picker in the user's Pictures folder; cancelling makes ShowDialog return
        /// something other than true, and then nothing happens.
        /// </summary>
        private void UploadAvatar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = LanguageHelper.GetString("SelectAvatarImage");
                // The filter text comes from the language resources, so it must keep the
                // pipe-separated description and pattern format that OpenFileDialog expects;
                // otherwise setting Filter throws and the error box below appears.
                openFileDialog.Filter = LanguageHelper.GetString("ImageFilesFilter");
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

                if (openFileDialog.ShowDialog() == true)
                {
                    UploadAvatar(openFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("ErrorSelectingAvatarFile")}{ex.Message}",
                               LanguageHelper.GetString("Error"),
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the size, copies the picked file over the fixed avatar path, reloads the preview
        /// and notifies listeners. The copy always lands under the .png name whatever the source
        /// format, and LoadAvatar decodes by the stream content. Any exception shows a single error
        /// box.
        /// </summary>
        private void UploadAvatar(string sourceFilePath)
        {
            try
            {
                // 确保目录存在
                if (!Directory.Exists(_avatarFolder))
                {
                    // CreateDirectory also creates any missing parent folders along the path.
                    Directory.CreateDirectory(_avatarFolder);
                }

                // 验证文件大小（限制为5MB）
                FileInfo fileInfo = new FileInfo(sourceFilePath);
                // 5 * 1024 * 1024 = 5,242,880 bytes; only a larger file is refused, so a file of
                // exactly that size is accepted. A source file that no longer exists makes Length
                // throw, which lands in the catch below.
                if (fileInfo.Length > 5 * 1024 * 1024)
                {
                    MessageBox.Show(LanguageHelper.GetString("AvatarFileSizeLimit"), LanguageHelper.GetString("Notice"),
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returns before the copy, so the current avatar file stays unchanged.
                    return;
                }

                // 直接覆盖固定文件名
                File.Copy(sourceFilePath, _avatarFilePath, true);

                // 重新加载头像显示
                LoadAvatar();

                // 触发头像更新事件，通知MainPage刷新
                AvatarUpdated?.Invoke(this, EventArgs.Empty);

                // Shown only after the copy, the reload and the event have all completed without
                // throwing.
                MessageBox.Show(LanguageHelper.GetString("AvatarUploadSuccess"), LanguageHelper.GetString("Success"),
                               MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("AvatarUploadFailed")}{ex.Message}",
                               LanguageHelper.GetString("Error"),
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation first; only Yes deletes, while No or closing the box leaves
        /// everything unchanged.
        /// </summary>
        private void DeleteAvatar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult result = MessageBox.Show(LanguageHelper.GetString("ConfirmDeleteAvatar"),
                                                         LanguageHelper.GetString("ConfirmDelete"),
                                                         MessageBoxButton.YesNo,
                                                         MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    DeleteAvatar();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("ErrorDeletingAvatar")}{ex.Message}",
                               LanguageHelper.GetString("Error"),
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the fixed avatar file when it is present, shows the default image and notifies
        /// listeners; with no file it still resets the image and reports success.
        /// </summary>
        private void DeleteAvatar()
        {
            try
            {
                // 删除固定名称的文件
                if (File.Exists(_avatarFilePath))
                {
                    // The page itself holds no handle on the file, because LoadAvatar decodes with
                    // OnLoad and closes its stream.
                    File.Delete(_avatarFilePath);
                }

                // 重置为默认头像
                AvatarImage.Source = new BitmapImage(new Uri("/Resources/Images/img12.png", UriKind.Relative));

                // 触发头像更新事件，通知MainPage恢复默认头像
                AvatarUpdated?.Invoke(this, EventArgs.Empty);

                // Reached only after the delete, the image reset and the event all succeeded; any
                // failure goes to the error box instead.
                MessageBox.Show(LanguageHelper.GetString("AvatarDeletedSuccess"), LanguageHelper.GetString("Success"),
                               MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("AvatarDeletionFailed")}{ex.Message}",
                               LanguageHelper.GetString("Error"),
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on every Loaded event. It reloads settings from disk, applies auto-start, language
        /// and unit state, then builds or refreshes the sensor lists. The async path is not
        /// awaited, so Loaded returns before those lists are filled, and that method reports its
        /// own errors. Exceptions here are swallowed, leaving whatever was applied before the
        /// failure.
        /// </summary>
        private void LoadPageSettings()
        {
            try
            {
                // Replaces the working copy, so selections changed but not saved during an earlier
                // visit are discarded here.
                _appSettings = AppSettings.Load();

                // Must come before the sensor lists are built, because restoring them reads the
                // freshly loaded _appSettings.
                LoadCurrentSettings();

                // 服务已就绪时同步加载传感器 UI
                if (_monitorService.IsReady)
                {
                    // When the service reports ready, the lists are filled synchronously from the
                    // data it already holds.
                    LoadSensorUIFromCache();
                }
                else
                {
                    // 服务未就绪时异步加载/发现传感器
                    _ = LoadMonitorSettingsAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        private void InitializeCustomComboBoxes()
        {
            // 不再需要动态添加CustomComboBox，因为它们已经在XAML中定义
        }

        /// <summary>
        /// Applies the non-sensor state in order: auto-start indicator, language box, temperature
        /// unit. An exception in an earlier step skips the later ones.
        /// </summary>
        private void LoadCurrentSettings()
        {
            try
            {
                // 加载开机自启动状态
                bool isAutoStartEnabled = StartupService.IsCompleteAutoStartSet();
                // Reflects the real auto-start state on the system rather than the saved
                // AutoLaunch value, so the indicator starts out matching what SaveSettings_Click
                // compares it against.
                AutoLaunchIndicator.IsChecked = isAutoStartEnabled;

                // 加载语言设置
                LoadLanguageSetting();

                // 加载应用配置设置
                LoadApplicationSettings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pushes the saved unit to both the indicator and the unit service, so the display and the
        /// service agree before any change is made.
        /// </summary>
        private void LoadApplicationSettings()
        {
            try
            {
                // 加载摄氏/华氏状态
                FahrenheitIndicator.IsChecked = _appSettings.Fahrenheit;
                _temperatureUnitService.UseFahrenheit = _appSettings.Fahrenheit;
            }
            catch (Exception)
            {
            }
        }

        // StatusIndicator事件处理方法
        private void StatusIndicator_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            // Routes indicator changes by the DataType string carried in the event args. Unknown
            // types are ignored, and a failure in any handler is swallowed. A Fahrenheit change is
            // applied and stored at once, while auto-start waits for Save.
            try
            {
                if (sender is StatusIndicator statusIndicator)
                {
                    switch (e.DataType)
                    {
                        case "AutoLaunch":
                            HandleAutoLaunchChanged(e.IsChecked);
                            break;
                        case "DisableUpdating":
                            HandleDisableUpdatingChanged(e.IsChecked);
                            break;
                        case "ShowMessageBox":
                            HandleShowMessageBoxChanged(e.IsChecked);
                            break;
                        case "Fahrenheit":
                            HandleFahrenheitChanged(e.IsChecked);
                            break;
                        case "CompatibilityMode":
                            HandleCompatibilityModeChanged(e.IsChecked);
                            break;
                        case "AutoDetectCpu":
                            HandleAutoDetectCpuChanged(e.IsChecked);
                            break;
                        case "AutoDetectGpu":
                            HandleAutoDetectGpuChanged(e.IsChecked);
                            break;
                        case "AutoDetectMemory":
                            HandleAutoDetectMemoryChanged(e.IsChecked);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // 处理状态变更失败
            }
        }

        // 具体的状态变更处理方法
        private void HandleAutoLaunchChanged(bool isChecked)
        {
            // 注意：这里只是处理UI状态变更，实际设置会在保存时应用
            // 不再直接自动配置自启动服务
        }

        private void HandleDisableUpdatingChanged(bool isChecked)
        {
        }

        private void HandleShowMessageBoxChanged(bool isChecked)
        {
        }

        /// <summary>
        /// Unlike the other settings, this one is stored right away through the unit service,
        /// separately from AppSettings.Fahrenheit, which changes only on Save.
        /// </summary>
        private void HandleFahrenheitChanged(bool isChecked)
        {
            // 更新温度单位服务
            _temperatureUnitService.UseFahrenheit = isChecked;
            _temperatureUnitService.SaveTemperatureUnitSetting();
        }

        private void HandleCompatibilityModeChanged(bool isChecked)
        {
        }

        private void HandleAutoDetectCpuChanged(bool isChecked)
        {
        }

        private void HandleAutoDetectGpuChanged(bool isChecked)
        {
        }

        private void HandleAutoDetectMemoryChanged(bool isChecked)
        {
        }

        // CustomComboBox事件处理方法
        private void CustomComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Routes by the control's x:Name, so renaming a combo box in the XAML stops its
            // changes from being handled. The same names are also the keys in
            // UpdateAppSettingsForSensor.
            try
            {
                if (sender is CustomComboBox comboBox)
                {
                    // Passed on as object; each handler accepts it only when it is a ComboBoxItem
                    // with a non-null Tag.
                    var selectedItem = comboBox.SelectedItem;

                    switch (comboBox.Name)
                    {
                        case "NetworkInterfaceComboBox":
                            HandleNetworkInterfaceChanged(selectedItem);
                            break;
                        case "CpuTempSensorComboBox":
                            HandleCpuTempSensorChanged(selectedItem);
                            break;
                        case "CpuVoltageComboBox":
                            HandleCpuVoltageChanged(selectedItem);
                            break;
                        case "CpuUsageComboBox":
                            HandleCpuUsageChanged(selectedItem);
                            break;
                        case "GpuComboBox":
                            HandleGpuChanged(selectedItem);
                            break;
                        case "CpuFanComboBox":
                            HandleCpuFanChanged(selectedItem);
                            break;
                        case "PumpFanComboBox":
                            HandlePumpFanChanged(selectedItem);
                            break;
                        case "CaseFan1ComboBox":
                            HandleCaseFan1Changed(selectedItem);
                            break;
                        case "CaseFan2ComboBox":
                            HandleCaseFan2Changed(selectedItem);
                            break;
                        case "HddComboBox":
                            HandleHddChanged(selectedItem);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // 处理选择变更失败
            }
        }

        // 具体的硬件选择变更处理方法
        private async void HandleNetworkInterfaceChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            // Network entries are added with the adapter name as their value. A placeholder entry
            // has an empty value, which passes this check and stores an empty string that
            // GetAllSelectedSensors then leaves out. SendSelectedSensorsToService catches its own
            // errors, so none escape this async void method.
            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedNetworkInterface = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Stores the CPU temperature sensor key; every change resends the full selection set, not
        /// only this entry.
        /// </summary>
        private async void HandleCpuTempSensorChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedCpuTempSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// The voltage list holds only CPU sensors whose name contains "CPU Core", so the stored
        /// key is always one of those or empty.
        /// </summary>
        private async void HandleCpuVoltageChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedCpuVoltageSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Same pattern as the other handlers: ignore programmatic selection, store the key, then
        /// resend all selections.
        /// </summary>
        private async void HandleCpuUsageChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedCpuUsageSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Stores the GPU hardware name, since the GPU list is keyed by hardware name rather than
        /// by a single sensor.
        /// </summary>
        private async void HandleGpuChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedGpuSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// All four fan lists offer the same motherboard fan keys, so two fan roles can end up
        /// storing the same key.
        /// </summary>
        private async void HandleCpuFanChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedCpuFanSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Pump fan selection; it shares its item list and keys with the other three fan boxes.
        /// </summary>
        private async void HandlePumpFanChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedPumpFanSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Case fan 1 selection; stored and resent the same way as the other fan roles.
        /// </summary>
        private async void HandleCaseFan1Changed(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedCaseFan1Sensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Case fan 2 selection; stored and resent the same way as the other fan roles.
        /// </summary>
        private async void HandleCaseFan2Changed(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedCaseFan2Sensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        /// <summary>
        /// Stores the drive's hardware name, as with the GPU list.
        /// </summary>
        private async void HandleHddChanged(object selectedItem)
        {
            // 避免在加载设置时触发变更
            if (_isLoadingSettings) return;

            if (selectedItem is ComboBoxItem item && item.Tag != null)
            {
                _appSettings.SelectedHddSensor = item.Tag.ToString();
                // 发送选定的传感器给服务端，让服务端可以获取这些传感器的信息
                await SendSelectedSensorsToService();
            }
        }

        // 将主板风扇传感器分配到CPU风扇、水泵风扇、机箱风扇1、机箱风扇2等ComboBox
        // motherboardFans - 包含风扇名称和键值的列表
        private void PopulateFanComboBoxes(List<string> motherboardFans)
        {
            // Fills all four fan boxes with the same entries in the same order, and the
            // index-based defaults in ApplySmartSensorSelection rely on that shared order to give
            // each role a different fan. With no fans, each box gets a single placeholder with an
            // empty value.
            if (motherboardFans.Count == 0)
            {
                // 如果没有找到主板风扇，则显示提示信息
                CpuFanComboBox.AddItem(LanguageHelper.GetString("NoAvailableFans"), "", true);
                PumpFanComboBox.AddItem(LanguageHelper.GetString("NoAvailableFans"), "", true);
                CaseFan1ComboBox.AddItem(LanguageHelper.GetString("NoAvailableFans"), "", true);
                CaseFan2ComboBox.AddItem(LanguageHelper.GetString("NoAvailableFans"), "", true);
            }
            else
            {
                // 如果有找到主板风扇，将每个风扇添加到各个ComboBox中
                foreach (var fanInfo in motherboardFans)
                {
                    // fanInfo格式为"NAME|KEY"，NAME用于显示，KEY是用于配置的值
                    var (displayName, configValue) = ExtractFanInfo(fanInfo);

                    // 添加到各个风扇CPU风扇、水泵风扇、机箱风扇 的ComboBox中
                    CpuFanComboBox.AddItem(displayName, configValue, false);
                    PumpFanComboBox.AddItem(displayName, configValue, false);
                    CaseFan1ComboBox.AddItem(displayName, configValue, false);
                    CaseFan2ComboBox.AddItem(displayName, configValue, false);
                }

            }
        }

        // 从风扇信息中提取显示名称和配置值
        // fanInfo - 风扇信息字符串
        // 返回显示名称和配置值的元组

        private (string DisplayName, string Value) ExtractFanInfo(string fanInfo)
        {
            // Splits on '|' into display name and key. For example, "Board - Fan #2|fanKey" gives
            // ("Board - Fan #2", "fanKey"). Segments after the second '|' are dropped, a string
            // with no '|' is used as both parts, and null or empty input yields two empty strings.
            if (string.IsNullOrEmpty(fanInfo))
                return ("", "");

            var parts = fanInfo.Split('|');
            if (parts.Length >= 2)
            {
                return (parts[0], parts[1]);
            }

            // 如果格式不符合预期，返回原始字符串
            return (fanInfo, fanInfo);
        }

        /// <summary>
        /// Turns "Hardware - Sensor" into "Hardware_Type_Sensor"; for example, ("CPU A - Package",
        /// "Temperature") gives "CPU A_Temperature_Package". Only the first two " - " parts are
        /// used, so "A - B - C" becomes "A_Type_B", and text without the separator is returned
        /// unchanged.
        /// </summary>
        private string ExtractSensorKey(string displayName, string sensorType)
        {
            if (string.IsNullOrEmpty(displayName))
                return "";

            var parts = displayName.Split(new[] { " - " }, StringSplitOptions.None);
            if (parts.Length >= 2)
            {
                // 格式: Hardware - SensorName
                string hardwareName = parts[0];
                string sensorName = parts[1];
                // 返回格式: Hardware_SensorType_SensorName
                return $"{hardwareName}_{sensorType}_{sensorName}";
            }

            return displayName; // 如果格式不符合预期，返回原始字符串
        }

        /// <summary>
        /// Restores each saved selection by exact value match, with no defaults; a box whose saved
        /// key is absent keeps whatever it had selected.
        /// </summary>
        private void LoadSavedSensorSettings()
        {
            try
            {
                // 设置标志以避免在加载设置时触发变更事件
                _isLoadingSettings = true;

                try
                {
                    // 设置网络接口
                    SetComboBoxSelection(NetworkInterfaceComboBox, _appSettings.SelectedNetworkInterface);

                    // 设置GPU
                    SetComboBoxSelection(GpuComboBox, _appSettings.SelectedGpuSensor);

                    // 设置CPU温度传感器
                    SetComboBoxSelection(CpuTempSensorComboBox, _appSettings.SelectedCpuTempSensor);

                    // 设置CPU电压传感器
                    SetComboBoxSelection(CpuVoltageComboBox, _appSettings.SelectedCpuVoltageSensor);

                    // 设置CPU使用率传感器
                    SetComboBoxSelection(CpuUsageComboBox, _appSettings.SelectedCpuUsageSensor);

                    // 设置CPU风扇
                    SetComboBoxSelection(CpuFanComboBox, _appSettings.SelectedCpuFanSensor);

                    // 设置水泵风扇
                    SetComboBoxSelection(PumpFanComboBox, _appSettings.SelectedPumpFanSensor);

                    // 设置机箱风扇1
                    SetComboBoxSelection(CaseFan1ComboBox, _appSettings.SelectedCaseFan1Sensor);

                    // 设置机箱风扇2
                    SetComboBoxSelection(CaseFan2ComboBox, _appSettings.SelectedCaseFan2Sensor);

                    // 设置硬盘
                    SetComboBoxSelection(HddComboBox, _appSettings.SelectedHddSensor);
                }
                finally
                {
                    // 重置标志
                    _isLoadingSettings = false;
                }
            }
            catch (Exception)
            {
                // Reached only if something outside the inner try throws; in the usual case the
                // inner finally has already cleared the flag.
                _isLoadingSettings = false;
            }
        }

        // 修改方法以接受CustomComboBox类型
        private bool SetComboBoxSelection(CustomComboBox comboBox, string sensorKey)
        {
            // Selects the first item whose tag equals the key by ordinal, case-sensitive
            // comparison, and reports whether one was found. An empty key or an empty box returns
            // false without touching the selection. Every entry is cast to ComboBoxItem, so the
            // box must hold only those.
            if (string.IsNullOrEmpty(sensorKey) || comboBox.InternalItems.Count == 0)
                return false;

            bool found = false;
            foreach (ComboBoxItem comboBoxItem in comboBox.InternalItems)
            {
                var itemTag = comboBoxItem.Tag?.ToString();
                if (itemTag == sensorKey)
                {
                    // Callers raise _isLoadingSettings first, so the change event this can raise
                    // is ignored by the handlers.
                    comboBox.SelectedItem = comboBoxItem;
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Works like LoadSavedSensorSettings, but each box that cannot match its saved key gets a
        /// default, and that default is written into _appSettings. It runs at the end of
        /// DiscoverSensors and whenever the lists already exist.
        /// </summary>
        private void LoadSavedSensorSettingsWithFallback()
        {
            try
            {
                // 设置标志以避免在加载设置时触发变更事件
                _isLoadingSettings = true;

                try
                {
                    // 对于各个ComboBox，尝试设置保存的选择，如果无法匹配则设置默认值
                    ApplySmartSensorSelection(NetworkInterfaceComboBox, _appSettings.SelectedNetworkInterface, LanguageHelper.GetString("NetworkInterface"));
                    ApplySmartSensorSelection(GpuComboBox, _appSettings.SelectedGpuSensor, LanguageHelper.GetString("GPU"));
                    ApplySmartSensorSelection(CpuTempSensorComboBox, _appSettings.SelectedCpuTempSensor, LanguageHelper.GetString("CpuTemperatureSensor"));
                    ApplySmartSensorSelection(CpuVoltageComboBox, _appSettings.SelectedCpuVoltageSensor, LanguageHelper.GetString("CpuVoltageSensor"));
                    ApplySmartSensorSelection(CpuUsageComboBox, _appSettings.SelectedCpuUsageSensor, LanguageHelper.GetString("CpuUsageSensor"));
                    ApplySmartSensorSelection(CpuFanComboBox, _appSettings.SelectedCpuFanSensor, LanguageHelper.GetString("CpuFan"));
                    ApplySmartSensorSelection(PumpFanComboBox, _appSettings.SelectedPumpFanSensor, LanguageHelper.GetString("PumpFan"));
                    ApplySmartSensorSelection(CaseFan1ComboBox, _appSettings.SelectedCaseFan1Sensor, LanguageHelper.GetString("CaseFan1"));
                    ApplySmartSensorSelection(CaseFan2ComboBox, _appSettings.SelectedCaseFan2Sensor, LanguageHelper.GetString("CaseFan2"));
                    ApplySmartSensorSelection(HddComboBox, _appSettings.SelectedHddSensor, LanguageHelper.GetString("HDD"));
                }
                finally
                {
                    // 重置加载标志，允许后续用户交互触发设置保存
                    _isLoadingSettings = false;
                }
            }
            catch (Exception)
            {
                // 确保在异常情况下也能正确重置 isLoadingSettings 标志
                _isLoadingSettings = false;
            }
        }

        // 修改方法以接受CustomComboBox类型
        private void ApplySmartSensorSelection(CustomComboBox comboBox, string configuredSensor, string sensorType)
        {
            // A box with no items is left alone. The role-specific cases below apply only when the
            // label passed in is the current language's CPU fan or case fan label. Any other
            // label, including the pump fan and every non-fan box, picks the first item.
            if (comboBox.InternalItems.Count == 0)
                return;

            // 尝试设置配置中保存的选择
            bool hasSelection = SetComboBoxSelection(comboBox, configuredSensor);

            // 如果没有成功设置配置的选择，且ComboBox中有项目，则设置合理的默认选择
            if (!hasSelection && comboBox.InternalItems.Count > 0)
            {
                ComboBoxItem selectedItem = null;


                switch (sensorType)
                {
                    // With fans [A, B, C], the CPU fan gets B; with only [A], it gets A.
                    case var label when label == LanguageHelper.GetString("CpuFan"):
                        // 尝试选择第二个项目（如果有至少2个），否则选择第一个
                        selectedItem = comboBox.InternalItems.Count > 1 ? comboBox.InternalItems[1] as ComboBoxItem : comboBox.InternalItems[0] as ComboBoxItem;
                        break;
                    // With [A, B], case fan 1 gets the last item, B; with [A, B, C, D], it gets C.
                    case var label when label == LanguageHelper.GetString("CaseFan1"):
                        // 尝试选择第三个项目（如果有至少3个），否则选择最后一个
                        selectedItem = comboBox.InternalItems.Count > 2 ? comboBox.InternalItems[2] as ComboBoxItem :
                                       comboBox.InternalItems[comboBox.InternalItems.Count - 1] as ComboBoxItem;
                        break;

                    // With [A, B, C], case fan 2 gets the last item, C; with five fans, it gets
                    // the fourth, D.
                    case var label when label == LanguageHelper.GetString("CaseFan2"):
                        // 尝试选择第四个项目（如果有至少4个），否则选择最后一个
                        selectedItem = comboBox.InternalItems.Count > 3 ? comboBox.InternalItems[3] as ComboBoxItem :
                                       comboBox.InternalItems[comboBox.InternalItems.Count - 1] as ComboBoxItem;
                        break;
                    default:
                        // 其他类型的ComboBox选择第一个项目
                        selectedItem = comboBox.InternalItems[0] as ComboBoxItem;
                        break;
                }

                // The as-casts yield null for an entry that is not a ComboBoxItem, and then
                // nothing is selected or stored.
                if (selectedItem != null)
                {
                    comboBox.SelectedItem = selectedItem;
                    // 更新AppSettings以反映默认选择
                    var selectedValue = selectedItem.Tag?.ToString() ?? "";
                    // Writes the default into the working settings so that a later save and the
                    // selection sent to the service match what the box shows; choosing a
                    // placeholder stores an empty string. This runs while _isLoadingSettings is
                    // set, so no handler resends here.
                    UpdateAppSettingsForSensor(comboBox.Name, selectedValue);
                }
            }
        }

        /// <summary>
        /// Maps a box's x:Name to its AppSettings property; unknown names are ignored, so a new box
        /// needs a case here as well as in CustomComboBox_SelectionChanged.
        /// </summary>
        private void UpdateAppSettingsForSensor(string comboBoxName, string sensorKey)
        {
            switch (comboBoxName)
            {
                case "NetworkInterfaceComboBox":
                    _appSettings.SelectedNetworkInterface = sensorKey;
                    break;
                case "GpuComboBox":
                    _appSettings.SelectedGpuSensor = sensorKey;
                    break;
                case "CpuTempSensorComboBox":
                    _appSettings.SelectedCpuTempSensor = sensorKey;
                    break;
                case "CpuVoltageComboBox":
                    _appSettings.SelectedCpuVoltageSensor = sensorKey;
                    break;
                case "CpuUsageComboBox":
                    _appSettings.SelectedCpuUsageSensor = sensorKey;
                    break;
                case "CpuFanComboBox":
                    _appSettings.SelectedCpuFanSensor = sensorKey;
                    break;
                case "PumpFanComboBox":
                    _appSettings.SelectedPumpFanSensor = sensorKey;
                    break;
                case "CaseFan1ComboBox":
                    _appSettings.SelectedCaseFan1Sensor = sensorKey;
                    break;
                case "CaseFan2ComboBox":
                    _appSettings.SelectedCaseFan2Sensor = sensorKey;
                    break;
                case "HddComboBox":
                    _appSettings.SelectedHddSensor = sensorKey;
                    break;
            }
        }

        // 保存设置到本地文件
        private async void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // The order matters: the indicator states are copied into _appSettings, the file is
            // written, the unit is applied, auto-start is reconciled, and only then is the service
            // sent the settings path, so the file at that path already holds the new values.
            // Sensor choices are not gathered here because the handlers and the default selection
            // have already put them into _appSettings.
            try
            {
                // 收集当前UI上的所有设置
                CollectAllSettingsFromUI();

                // 保存设置到本地文件
                _appSettings.Save();

                // 应用温度单位设置
                _temperatureUnitService.UseFahrenheit = _appSettings.Fahrenheit;

                // 处理自启动设置的变更
                bool isAutoStartEnabled = StartupService.IsCompleteAutoStartSet();
                // Auto-start changes only when the indicator differs from the real system state,
                // so a save that leaves the indicator alone does not touch it. A failed setup or
                // removal shows a warning, but the save still goes on to notify the service and
                // report success.
                bool uiAutoStartState = AutoLaunchIndicator.IsChecked;
                if (uiAutoStartState != isAutoStartEnabled)
                {
                    // 只有当UI状态与实际状态不同时才更新自启动服务
                    if (uiAutoStartState)
                    {
                        bool setupSuccess = StartupService.SetupCompleteAutoStart();
                        if (!setupSuccess)
                        {
                            MessageBox.Show(LanguageHelper.GetString("AutoStartSetupFailedMessage"),
                                          LanguageHelper.GetString("AutoStartSetupFailed"),
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        bool removeSuccess = StartupService.RemoveCompleteAutoStart();
                        if (!removeSuccess)
                        {
                            MessageBox.Show(LanguageHelper.GetString("AutoStartRemovalFailedMessage"),
                                          LanguageHelper.GetString("AutoStartRemovalFailed"),
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Warning);
                        }
                    }
                }

                // 通知服务端配置已更改
                await NotifyServiceConfigurationChanged();

                // Shown even if the service notification failed, because
                // NotifyServiceConfigurationChanged swallows its own errors.
                MessageBox.Show(LanguageHelper.GetString("SettingsSavedSuccessfully"),
                               LanguageHelper.GetString("Settings"),
                               MessageBoxButton.OK,
                               MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("ErrorSavingSettings")}{ex.Message}",
                               LanguageHelper.GetString("Error"),
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        // 从UI收集当前所有设置
        private void CollectAllSettingsFromUI()
        {
            // Copies only the two indicator states; the sensor properties of _appSettings stay as
            // the handlers and the default selection set them.
            try
            {
                // 收集应用配置设置
                _appSettings.AutoLaunch = AutoLaunchIndicator.IsChecked;
                _appSettings.Fahrenheit = FahrenheitIndicator.IsChecked;
            }
            catch (Exception)
            {
            }
        }

        // 仅使用 HardwareMonitorService 缓存数据加载 UI，避免重复发现传感器
        private void LoadSensorUIFromCache()
        {
            // On first use, it builds the lists through DiscoverSensors, which also restores the
            // saved choices. Later calls keep the existing items and only reapply saved choices
            // with defaults.
            try
            {
                // 如果 UI 已经加载过，只应用已保存的设置
                if (_sensorsUILoaded)
                {
                    LoadSavedSensorSettingsWithFallback();
                    return;
                }

                DiscoverSensors();
                // DiscoverSensors reports its own errors and does not rethrow, so this flag is set
                // once it returns, even if it stopped partway.
                _sensorsUILoaded = true;
            }
            catch (Exception)
            {
            }
        }

        #region 硬件监控设置

        /// <summary>
        /// Path taken when the service is not yet ready. It returns at once if the lists were
        /// already built, initializes the service if needed, awaits discovery, then fills the
        /// lists. Await resumes on the WPF dispatcher, so the controls are touched on the UI
        /// thread. Errors show as a warning instead of being swallowed.
        /// </summary>
        private async Task LoadMonitorSettingsAsync()
        {
            try
            {
                if (_sensorsUILoaded) return;

                // 服务未就绪时等待服务发现传感器
                if (!_monitorService.SensorsDiscovered)
                {
                    if (!_monitorService.IsInitialized)
                    {
                        // Initialization must finish before discovery is awaited below.
                        await _monitorService.InitializeAsync();
                    }

                    // 等待服务完成传感器发现（服务已在后台执行，这里确保UI加载时已有数据）
                    await _monitorService.DiscoverSensorsAsync();
                }

                // 加载UI并应用保存的设置
                DiscoverSensors();
                _sensorsUILoaded = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("ErrorLoadingSensorSettings")}{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // 加载硬件监控设置
        private void LoadMonitorSettings()
        {
            // Rebuilds the lists synchronously from whatever the service holds now; errors are
            // swallowed.
            try
            {
                // 自动发现传感器，此方法会应用保存的设置
                DiscoverSensors();
            }
            catch (Exception)
            {
            }
        }

        // 发现传感器按钮点击事件
        private async void DiscoverSensors_Click(object sender, RoutedEventArgs e)
        {
            // Clears the service's discovery state, runs discovery again, then rebuilds every list
            // and reapplies the saved choices with defaults; any failure shows an error box.
            try
            {
                _monitorService.ResetSensorDiscovery();
                await _monitorService.DiscoverSensorsAsync();
                DiscoverSensors();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("ErrorDiscoveringSensors")}{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 自动发现传感器
        private void DiscoverSensors()
        {
            // The service returns category → hardware name → list of sensors. Each sensor is
            // routed by category: network, GPU and storage entries are reduced to one item per
            // hardware name, CPU sensors are split by type into temperature, voltage and load
            // lists, and motherboard fans are gathered for the four fan boxes. Placeholders fill
            // any list left empty, and saved choices are restored last because they need the items
            // to exist.
            try
            {
                // 从服务获取传感器信息 - 按硬件类别和硬件名分组
                var sensors = _monitorService.GetAllAvailableSensors();

                // 遍历服务发现的传感器
                PrintAllSensorsTree();

                // 清除现有的选项
                CpuTempSensorComboBox.ClearItems();
                CpuVoltageComboBox.ClearItems();
                CpuUsageComboBox.ClearItems();
                GpuComboBox.ClearItems();
                CpuFanComboBox.ClearItems();
                PumpFanComboBox.ClearItems();
                CaseFan1ComboBox.ClearItems();
                CaseFan2ComboBox.ClearItems();
                HddComboBox.ClearItems();
                NetworkInterfaceComboBox.ClearItems();

                // 用于存储找到的主板风扇传感器
                var motherboardFans = new List<string>();

                // 记录已添加的网络接口，防止重复
                HashSet<string> addedNetworkInterfaces = new HashSet<string>();

                // 遍历服务返回的传感器信息, 传感器按硬件类别和硬件名分组
                foreach (var hardwareEntry in sensors)
                {
                    // Inner map for this category, keyed by hardware name.
                    var sensorsInHardware = hardwareEntry.Value; // 按硬件名分组的传感器信息

                    foreach (var sensorInfoEntry in sensorsInHardware)
                    {
                        var hardwareName = sensorInfoEntry.Key;
                        // 每个 sensorInfoEntry 代表一个硬件下的一个传感器列表
                        foreach (var sensorInfo in sensorInfoEntry.Value)
                        {
                            var sensorKey = sensorInfo.Key; // 传感器的唯一标识符（如 "/cpu/load/0"）
                            // Used only for CPU entries; network, GPU and storage entries show the
                            // bare hardware name instead.
                            var displayName = hardwareName + " - " + sensorInfo.Name; // 显示名称：硬件名 - 传感器名

                            // 检查硬件类型并根据硬件/传感器类型填充相应的下拉框
                            var hardwareCategory = hardwareEntry.Key;

                            // 根据硬件类别和传感器类型分配到适当的ComboBox
                            if (hardwareCategory == "Network")
                            {
                                // Every sensor of an adapter passes through here, so the set keeps
                                // one entry per adapter name within this pass.
                                if (!addedNetworkInterfaces.Contains(hardwareName))
                                {
                                    addedNetworkInterfaces.Add(hardwareName);
                                    NetworkInterfaceComboBox.AddItem(hardwareName, hardwareName, false);
                                }
                            }
                            else if (hardwareCategory.StartsWith("Gpu")) // 包括Gpu和GpuNvidia
                            {
                                // 避免重复添加相同名称的GPU
                                bool gpuExists = false;
                                // A linear scan of the existing items prevents duplicates, so a
                                // GPU with twenty sensors still yields one entry, and two GPUs
                                // with the same name collapse into one. The category match is a
                                // case-sensitive prefix test.
                                foreach (var item in GpuComboBox.InternalItems)
                                {
                                    if (item is ComboBoxItem comboBoxItem)
                                    {
                                        if (comboBoxItem.Tag?.ToString() == hardwareName)
                                        {
                                            gpuExists = true;
                                            break;
                                        }
                                    }
                                }

                                if (!gpuExists)
                                {
                                    GpuComboBox.AddItem(hardwareName, hardwareName, false);
                                }
                            }
                            else if (hardwareCategory == "Storage")
                            {
                                // 避免重复添加相同名称的硬盘
                                bool hddExists = false;
                                // Same de-duplication by hardware name for storage devices.
                                foreach (var item in HddComboBox.InternalItems)
                                {
                                    if (item is ComboBoxItem comboBoxItem)
                                    {
                                        if (comboBoxItem.Tag?.ToString() == hardwareName)
                                        {
                                            hddExists = true;
                                            break;
                                        }
                                    }
                                }

                                if (!hddExists)
                                {
                                    HddComboBox.AddItem(hardwareName, hardwareName, false);
                                }
                            }
                            else if (hardwareCategory == "Cpu") // 直接添加传感器到CPU相关的下拉框
                            {
                                // Every CPU temperature sensor is offered, while a voltage sensor
                                // is listed only if its name contains "CPU Core" (case-sensitive),
                                // and other voltages are skipped.
                                if (sensorInfo.Type == "Temperature")
                                {
                                    CpuTempSensorComboBox.AddItem(displayName, sensorKey, false);
                                }
                                else if (sensorInfo.Type == "Voltage" && sensorInfo.Name.Contains("CPU Core"))  // 只添加CPU核心电压
                                {
                                    CpuVoltageComboBox.AddItem(displayName, sensorKey, false);
                                }
                                else if (sensorInfo.Type == "Load") // CPU使用率传感器
                                {
                                    // Every CPU sensor of type Load goes into the usage list.
                                    CpuUsageComboBox.AddItem(displayName, sensorKey, false);
                                }
                            }
                            else if (hardwareCategory == "Motherboard" && sensorInfo.Type == "Fan") // 特别处理主板风扇
                            {
                                // 获取主板风扇信息 - 存储显示名称和键值
                                // The '|' joins name and key for ExtractFanInfo, which splits on
                                // it again; a sensor name that itself contains '|' would be cut at
                                // that point.
                                motherboardFans.Add(displayName + "|" + sensorKey); // 使用|分隔符分开显示名称和键值
                            }
                        }
                    }
                }

                // 将找到的主板风扇填充

                PopulateFanComboBoxes(motherboardFans);

                // 添加默认选项
                if (NetworkInterfaceComboBox.InternalItems.Count == 0)
                {
                    // Network gets its placeholder here, while fans got theirs in
                    // PopulateFanComboBoxes; each placeholder carries an empty value.
                    NetworkInterfaceComboBox.AddItem(LanguageHelper.GetString("NoAvailableNetworkInterfaces"), "", true);
                }

                if (CpuTempSensorComboBox.InternalItems.Count == 0)
                {
                    CpuTempSensorComboBox.AddItem(LanguageHelper.GetString("NoAvailableCpuTempSensors"), "", true);
                }

                if (CpuVoltageComboBox.InternalItems.Count == 0)
                {
                    CpuVoltageComboBox.AddItem(LanguageHelper.GetString("NoAvailableCpuVoltageSensors"), "", true);
                }

                if (CpuUsageComboBox.InternalItems.Count == 0)
                {
                    CpuUsageComboBox.AddItem(LanguageHelper.GetString("NoAvailableCpuUsageSensors"), "", true);
                }

                if (GpuComboBox.InternalItems.Count == 0)
                {
                    GpuComboBox.AddItem(LanguageHelper.GetString("NoAvailableGpu"), "", true);
                }

                if (HddComboBox.InternalItems.Count == 0)
                {
                    HddComboBox.AddItem(LanguageHelper.GetString("NoAvailableHdd"), "", true);
                }

                // 应用保存的设置 - 在UI填充后才恢复已保存的传感器选择
                LoadSavedSensorSettingsWithFallback();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LanguageHelper.GetString("ErrorDiscoveringSensors")}{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the same three-level map and formats each current reading with two decimals plus a
        /// unit. For example, a Temperature of 45.5 becomes "45.50°C" and a Fan of 1200 becomes
        /// "1200.00 RPM", while a reading with no value stays "无数据". The number uses the current
        /// culture, so the decimal separator can be a comma.
        /// </summary>
        private void PrintAllSensorsTree()
        {
            try
            {
                foreach (var hardwareTypeEntry in _monitorService.GetAllAvailableSensors())
                {
                    foreach (var hardwareEntry in hardwareTypeEntry.Value)
                    {
                        foreach (var sensorInfo in hardwareEntry.Value)
                        {
                            string valueString = "无数据";
                            // Sensor.Value is nullable, and this check keeps a missing reading
                            // from being read.
                            if (sensorInfo.Sensor.Value.HasValue)
                            {
                                valueString = sensorInfo.Sensor.Value.Value.ToString("F2");
                                if (sensorInfo.Type == "Temperature") valueString += "°C";
                                else if (sensorInfo.Type == "Power") valueString += "W";
                                else if (sensorInfo.Type == "Fan") valueString += " RPM";
                                else if (sensorInfo.Type == "Load" || sensorInfo.Type == "Control") valueString += "%";
                                else if (sensorInfo.Type == "Voltage") valueString += "V";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // 保存硬件监控设置
        private void SaveHardwareSettings()
        {
        }

        // 获取所选风扇传感器的当前值
        // <returns>包含风扇传感器值的字典</returns>
        public Dictionary<string, string> GetSelectedFanSensors()
        {
            // Returns the four fan roles with their saved keys, including empty ones;
            // GetFanSensorValues filters those out.
            return new Dictionary<string, string>
            {
                ["CpuFan"] = _appSettings.SelectedCpuFanSensor,
                ["PumpFan"] = _appSettings.SelectedPumpFanSensor,
                ["CaseFan1"] = _appSettings.SelectedCaseFan1Sensor,
                ["CaseFan2"] = _appSettings.SelectedCaseFan2Sensor
            };
        }

        // 获取所有风扇传感器的值
        // <returns>风扇传感器值的字典，以风扇位置为键</returns>
        public Dictionary<string, float> GetFanSensorValues()
        {
            // Example: CpuFan "k1", PumpFan "", CaseFan1 "k1" and CaseFan2 "k2", with the service
            // returning only k1 = 900, gives {CpuFan: 900, CaseFan1: 900}. Empty keys and keys
            // absent from the result are left out, and the id list can hold the same key twice
            // when two roles share a fan.
            var fanValues = new Dictionary<string, float>();
            var fanSensors = GetSelectedFanSensors();

            // 获取需要的传感器ID列表
            var sensorIds = fanSensors.Values.Where(v => !string.IsNullOrEmpty(v)).ToList();

            // With no fan selected, the service is not queried and an empty map is returned.
            if (sensorIds.Count > 0)
            {
                var values = _monitorService.GetSelectedValues(sensorIds);

                // 将值映射到风扇位置
                foreach (var fanSensor in fanSensors)
                {
                    if (!string.IsNullOrEmpty(fanSensor.Value) && values.ContainsKey(fanSensor.Value))
                    {
                        fanValues[fanSensor.Key] = values[fanSensor.Value];
                    }
                }
            }

            return fanValues;
        }

        // 获取所有已选择的传感器
        // <returns>包含所有已选择传感器的字典</returns>
        public Dictionary<string, string> GetAllSelectedSensors()
        {
            // Builds a role → value map holding only non-empty selections, so an unset or
            // placeholder choice never appears. Network, GPU and HDD values are hardware names,
            // while the rest are sensor keys.
            var selectedSensors = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                selectedSensors["NetworkInterface"] = _appSettings.SelectedNetworkInterface;

            if (!string.IsNullOrEmpty(_appSettings.SelectedGpuSensor))
                selectedSensors["Gpu"] = _appSettings.SelectedGpuSensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedCpuTempSensor))
                selectedSensors["CpuTemp"] = _appSettings.SelectedCpuTempSensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedCpuVoltageSensor))
                selectedSensors["CpuVoltage"] = _appSettings.SelectedCpuVoltageSensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedCpuUsageSensor))
                selectedSensors["CpuUsage"] = _appSettings.SelectedCpuUsageSensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedCpuFanSensor))
                selectedSensors["CpuFan"] = _appSettings.SelectedCpuFanSensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedPumpFanSensor))
                selectedSensors["PumpFan"] = _appSettings.SelectedPumpFanSensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedCaseFan1Sensor))
                selectedSensors["CaseFan1"] = _appSettings.SelectedCaseFan1Sensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedCaseFan2Sensor))
                selectedSensors["CaseFan2"] = _appSettings.SelectedCaseFan2Sensor;

            if (!string.IsNullOrEmpty(_appSettings.SelectedHddSensor))
                selectedSensors["Hdd"] = _appSettings.SelectedHddSensor;

            return selectedSensors;
        }

        // 获取所有已选择传感器的当前值
        // <returns>包含所有已选择传感器值的字典</returns>
        public Dictionary<string, float> GetAllSensorValues()
        {
            // Same mapping as GetFanSensorValues, over all roles. Network, GPU and HDD values are
            // hardware names, so they get a reading only if the service result contains that name
            // as a key.
            var sensorValues = new Dictionary<string, float>();
            var selectedSensors = GetAllSelectedSensors();

            // 获取需要的传感器ID列表
            var sensorIds = selectedSensors.Values.Where(v => !string.IsNullOrEmpty(v)).ToList();

            if (sensorIds.Count > 0)
            {
                var values = _monitorService.GetSelectedValues(sensorIds);

                // 将值映射到选择项
                foreach (var selectedSensor in selectedSensors)
                {
                    if (!string.IsNullOrEmpty(selectedSensor.Value) && values.ContainsKey(selectedSensor.Value))
                    {
                        sensorValues[selectedSensor.Key] = values[selectedSensor.Value];
                    }
                }
            }

            return sensorValues;
        }

        // 发送选定的传感器给服务端
        private async Task SendSelectedSensorsToService()
        {
            // Sends the whole current selection, not just the changed entry, so the service always
            // receives a complete set. The values are boxed to object to fit the sending call, and
            // failures are swallowed so the page carries on.
            try
            {
                // 获取当前选择的传感器
                var selectedSensors = GetAllSelectedSensors();

                // 通过管道发送给服务端
                var dataManager = HardwareDataManager.Instance;
                var sensorData = selectedSensors.ToDictionary(k => k.Key, v => (object)v.Value);
                await dataManager.SendSelectedSensorData(sensorData);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 应用配置管理

        // 收集当前设置并创建配置对象
        private AppSettings CollectCurrentSettings()
        {
            // 创建新的AppSettings对象，使用UI当前状态作为默认值
            var settings = new AppSettings
            {
                AutoLaunch = AutoLaunchIndicator.IsChecked,
                Fahrenheit = FahrenheitIndicator.IsChecked
            };

            // 从当前选择的硬件中获取设置
            var allSelected = GetAllSelectedSensors();
            // Builds a fresh AppSettings from the indicators and the working selections without
            // changing _appSettings. GetValueOrDefault turns any role missing from the map,
            // meaning an empty selection, back into an empty string.
            settings.SelectedNetworkInterface = allSelected.GetValueOrDefault("NetworkInterface", "");
            settings.SelectedGpuSensor = allSelected.GetValueOrDefault("Gpu", "");
            settings.SelectedCpuTempSensor = allSelected.GetValueOrDefault("CpuTemp", "");
            settings.SelectedCpuVoltageSensor = allSelected.GetValueOrDefault("CpuVoltage", "");
            settings.SelectedCpuUsageSensor = allSelected.GetValueOrDefault("CpuUsage", "");
            settings.SelectedCpuFanSensor = allSelected.GetValueOrDefault("CpuFan", "");
            settings.SelectedPumpFanSensor = allSelected.GetValueOrDefault("PumpFan", "");
            settings.SelectedCaseFan1Sensor = allSelected.GetValueOrDefault("CaseFan1", "");
            settings.SelectedCaseFan2Sensor = allSelected.GetValueOrDefault("CaseFan2", "");

            return settings;
        }

        // 通知服务端配置已更改
        private async Task NotifyServiceConfigurationChanged()
        {
            // Sends the settings file path first and the temperature unit second. An exception in
            // the first send skips the second, and both are swallowed, so the caller always
            // continues.
            try
            {
                var dataManager = HardwareDataManager.Instance;
                string settingsPath = AppSettings.GetSettingsPath();
                await dataManager.SendConfigurationChanged(settingsPath);
                // 温度单位统一：通知服务端以便在 UnifiedDataPackage 中包含温度单位
                await dataManager.SendTemperatureUnitChanged();
            }
            catch (Exception)
            {
                // 通知服务端配置变更失败
            }
        }

        #endregion

        #region 语言设置

        // 加载当前语言设置并选中对应的ComboBoxItem
        private void LoadLanguageSetting()
        {
            // The flag stays raised until the finally block, so selecting the item here, and the
            // fallback in the catch, do not run the selection-change logic. Any language other
            // than en_US maps to "zh-CN", which matches the first item, and that item is also the
            // fallback.
            try
            {
                _isLoadingSettings = true;
                var currentLanguage = _languageService.GetCurrentLanguage();

                foreach (ComboBoxItem item in LanguageComboBox.Items)
                {
                    var tag = item.Tag?.ToString();
                    // en_US looks for the tag "en-US" and selects English; zh_CN or any other
                    // value looks for "zh-CN".
                    if (tag == (currentLanguage == N90.Shared.Language.en_US ? "en-US" : "zh-CN"))
                    {
                        LanguageComboBox.SelectedItem = item;
                        break;
                    }
                }

                // 如果没有匹配到当前语言，默认选中第一项
                if (LanguageComboBox.SelectedItem == null)
                    LanguageComboBox.SelectedIndex = 0;
            }
            catch (Exception)
            {
                LanguageComboBox.SelectedIndex = 0;
            }
            finally
            {
                // Cleared last so that the next user selection is handled.
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Ignores programmatic changes and an empty selection. The language service is updated
        /// first, then the service is told, and only then are the page resources switched. An
        /// exception anywhere is swallowed and skips the later steps.
        /// </summary>
        private async void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingSettings || LanguageComboBox.SelectedItem == null)
                return;

            try
            {
                var selectedItem = (ComboBoxItem)LanguageComboBox.SelectedItem;
                string languageCode = selectedItem.Tag?.ToString();

                if (string.IsNullOrEmpty(languageCode))
                    return;

                // Any tag other than "en-US" selects zh_CN.
                Language language = languageCode == "en-US" ? N90.Shared.Language.en_US : N90.Shared.Language.zh_CN;
                _languageService.SetLanguage(language);
                // 同步已选择语言到服务端
                await HardwareDataManager.Instance.SendLanguageChanged();

                // 切换 UI 语言
                UpdateUILanguage(languageCode);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Passes the tag text, such as "en-US", to LanguageHelper.SwitchLanguage; failures are
        /// swallowed.
        /// </summary>
        private void UpdateUILanguage(string languageCode)
        {
            try
            {
                LanguageHelper.SwitchLanguage(languageCode);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
