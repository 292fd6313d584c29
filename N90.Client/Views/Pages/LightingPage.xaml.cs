/*
 * Backs a WPF page that edits case lighting: it loads the saved mode, colour and effect into the
 * controls, tracks edits only to enable the Save button, and on Save writes the settings locally
 * and pushes each value to the hardware service through HardwareDataManager. OpenRGB status
 * arrives through an event, from a cached value on load and from a ten-second poll while the page
 * is loaded, and every status change re-runs UpdateModeUi, which decides which panels can be
 * edited. Most handlers share the _isInitializing flag: whenever the code itself sets radios,
 * sliders or the checkbox, it raises the flag so those changes do not count as user edits. The RGB
 * sliders are transparent; custom track handlers map mouse position to slider value, and
 * star-sized grid columns draw the fill.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using N90.Client.Models;
using N90.Shared.Communication;
using N90.Shared.Services;

namespace N90.Client.Views.Pages
{
    public partial class LightingPage : Page
    {
        /// <summary>
        /// Values stored in the LightMode setting and sent through SendLightModeChanged; when
        /// loading, any stored value other than SyncMode is treated as independent mode.
        /// </summary>
        private const int SyncMode = 0;
        private const int AsyncMode = 1;
        /// <summary>
        /// Effect value meaning "off", kept apart from the mode range 0..MaxEffectModeValue so
        /// NormalizeEffectIndex can let it through unchanged.
        /// </summary>
        private const int EffectOffValue = 255;
        private const int MaxEffectModeValue = 47;

        /// <summary>
        /// Effect value currently chosen in the page, not yet saved; it is either EffectOffValue or
        /// 0..MaxEffectModeValue once LoadLightingSettings has normalised it.
        /// </summary>
        private int _effectIndex;
        private bool _isOpenRgbConnected;
        private bool _isOpenRgbReadOnly;
        /// <summary>
        /// Starts true so that, before any status arrives, the descriptions show the detecting text
        /// and the Sync radio stays enabled.
        /// </summary>
        private bool _isOpenRgbDetecting = true;
        /// <summary>
        /// True while the page sets controls itself, so Checked and ValueChanged handlers skip
        /// marking pending changes; it stays true until OnLoaded has finished its first setup.
        /// </summary>
        private bool _isInitializing = true;
        private bool _isUpdatingEffectSelection;
        /// <summary>
        /// Non-null only while one of the track grids holds mouse capture, so move events know
        /// which slider to drive.
        /// </summary>
        private Slider? _draggingRgbSlider;
        /// <summary>
        /// Empty until LoadLightingSettings builds it; GetEffectOption searches this list, so
        /// ListBox selection always uses these same instances.
        /// </summary>
        private IReadOnlyList<LightEffectOption> _lightEffectOptions = Array.Empty<LightEffectOption>();
        private System.Windows.Threading.DispatcherTimer? _statusPollTimer;

        public LightingPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Subscribed for the page's whole life, not per Loaded, so status pushed while the
            // page is unloaded still updates the fields. N90Page creates this page once and keeps
            // it, so this one subscription lasts as long as the app and the finalizer does not run
            // before then.
            Client.Services.HardwareDataManager.Instance.OpenRgbStatusUpdated += OnOpenRgbStatusUpdated;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Settings load first so that the status handler and UpdateModeUi below read the saved
            // mode rather than the default radio state.
            LoadLightingSettings();

            // A cached status lets the page show connection state at once instead of waiting for
            // the first poll; without one, only the mode UI is refreshed and the detecting state
            // remains.
            if (Client.Services.HardwareDataManager.Instance.GetLastOpenRgbStatus() is { } openRgbStatus)
            {
                OnOpenRgbStatusUpdated(openRgbStatus);
            }
            else
            {
                UpdateModeUi();
            }
            // Loading sets every control, so the Save button is disabled afterwards to show
            // nothing is unsaved.
            SetPendingChanges(false, LanguageHelper.GetString("LightingSavedHint"));
            _isInitializing = false;
            // Polling starts last, after _isInitializing is cleared, so replies handled from here
            // on use the normal paths.
            StartStatusPolling();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopStatusPolling();
        }

        private void StartStatusPolling()
        {
            // Loaded can fire again after navigation; this guard keeps a single timer, and
            // StopStatusPolling nulls it so the next load creates a fresh one.
            if (_statusPollTimer != null) return;

            _statusPollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // The reply is not used here; results come back through OpenRgbStatusUpdated. A failed
            // request is ignored and the next tick tries again.
            _statusPollTimer.Tick += async (_, _) =>
            {
                try { await Client.Services.HardwareDataManager.Instance.RequestOpenRgbStatusAsync(); }
                catch { }
            };
            _statusPollTimer.Start();
        }

        private void StopStatusPolling()
        {
            _statusPollTimer?.Stop();
            _statusPollTimer = null;
        }

        private bool IsSyncModeSelected => RadioSync?.IsChecked == true;

        /// <summary>
        /// Fills all controls from the saved settings with _isInitializing raised, so the radio
        /// Checked and slider ValueChanged events it triggers do not enable Save.
        /// </summary>
        private void LoadLightingSettings()
        {
            var settings = AppSettings.Load();
            var lighting = settings.Lighting;

            _isInitializing = true;

            if (RadioSync != null)
            {
                // Both radios are set explicitly so the group ends with exactly one checked,
                // whatever state the XAML started in.
                RadioSync.IsChecked = lighting.LightMode == SyncMode;
            }

            if (RadioAsync != null)
            {
                RadioAsync.IsChecked = lighting.LightMode != SyncMode;
            }

            // Options are built and bound as ItemsSource before UpdateEffectIndexUi runs, because
            // the selection lookup needs the list in place.
            _lightEffectOptions = BuildLightEffectOptions();

            if (SliderR != null) SliderR.Value = lighting.LightColorR;
            if (SliderG != null) SliderG.Value = lighting.LightColorG;
            if (SliderB != null) SliderB.Value = lighting.LightColorB;

            if (EffectSelectionListBox != null)
            {
                EffectSelectionListBox.ItemsSource = _lightEffectOptions;
            }

            if (DisableEmbeddedOpenRgbCheckBox != null)
            {
                DisableEmbeddedOpenRgbCheckBox.IsChecked = settings.DisableEmbeddedOpenRgb;
            }

            // Out-of-range saved values become 0 here, so a corrupt setting shows as the first
            // mode rather than failing the lookup.
            _effectIndex = NormalizeEffectIndex(lighting.LightEffectIndex);
            // Called explicitly because slider changes made while initialising are ignored by
            // SliderRgb_ValueChanged.
            UpdateColorPreview();
            UpdateEffectIndexUi();
        }

        /// <summary>
        /// Produces "off" first, then 48 modes with values 0..47 labelled from 1 to 48; for
        /// example, value 0 is shown as mode 1. Putting "off" first makes it the fallback in
        /// GetEffectOption.
        /// </summary>
        private static IReadOnlyList<LightEffectOption> BuildLightEffectOptions()
        {
            var options = new List<LightEffectOption>
            {
                new(LanguageHelper.GetString("LightEffectOff"), EffectOffValue)
            };

            for (var index = 0; index <= MaxEffectModeValue; index++)
            {
                options.Add(new LightEffectOption(string.Format(LanguageHelper.GetString("LightEffectModeFormat"), index + 1), index));
            }

            return options;
        }

        /// <summary>
        /// Keeps EffectOffValue and values 0..47, and maps anything else to 0; for example, 60 or
        /// -1 both become 0, while 255 stays 255.
        /// </summary>
        private static int NormalizeEffectIndex(int effectIndex)
        {
            if (effectIndex == EffectOffValue)
            {
                return EffectOffValue;
            }

            if (effectIndex < 0 || effectIndex > MaxEffectModeValue)
            {
                return 0;
            }

            return effectIndex;
        }

        /// <summary>
        /// Returns the list instance with a matching value, which the ListBox needs for
        /// SelectedItem to take. With no match it returns the first entry ("off"), and with an
        /// empty list it returns a new "off" option.
        /// </summary>
        private LightEffectOption GetEffectOption(int effectIndex)
        {
            foreach (var option in _lightEffectOptions)
            {
                if (option.Value == effectIndex)
                {
                    return option;
                }
            }

            return _lightEffectOptions.Count > 0
                ? _lightEffectOptions[0]
                : new LightEffectOption(LanguageHelper.GetString("LightEffectOff"), EffectOffValue);
        }

        /// <summary>
        /// Enables only the allowed strategy radio, dims the other, and checks the first allowed
        /// one. When neither is allowed, for example while disconnected, the current check is left
        /// as it is.
        /// </summary>
        private void UpdateSyncStrategySelection(bool allowFollow, bool allowUnified)
        {
            if (RadioSyncFollow == null || RadioSyncUnified == null)
            {
                return;
            }

            RadioSyncFollow.IsEnabled = allowFollow;
            RadioSyncUnified.IsEnabled = allowUnified;
            RadioSyncFollow.Opacity = allowFollow ? 1 : 0.45;
            RadioSyncUnified.Opacity = allowUnified ? 1 : 0.45;

            // The previous flag value is restored rather than cleared, so a call made during
            // loading does not end initialisation early.
            var wasInitializing = _isInitializing;
            _isInitializing = true;

            if (allowFollow && RadioSyncFollow.IsChecked != true)
            {
                RadioSyncFollow.IsChecked = true;
            }
            else if (allowUnified && RadioSyncUnified.IsChecked != true)
            {
                RadioSyncUnified.IsChecked = true;
            }

            _isInitializing = wasInitializing;
        }

        /// <summary>
        /// The message argument is discarded; only whether the Save button is enabled reflects
        /// pending changes.
        /// </summary>
        private void SetPendingChanges(bool hasPendingChanges, string _)
        {
            if (SaveLightingButton != null)
            {
                SaveLightingButton.IsEnabled = hasPendingChanges;
            }
        }

        /// <summary>
        /// Sync and Async share one path because checking either radio unchecks the other, and only
        /// the newly checked one raises Checked.
        /// </summary>
        private void RadioSync_Checked(object sender, RoutedEventArgs e)
        {
            ApplyLightModeSelection();
        }

        private void RadioAsync_Checked(object sender, RoutedEventArgs e)
        {
            ApplyLightModeSelection();
        }

        private void RadioSyncFollow_Checked(object sender, RoutedEventArgs e)
        {
            UpdateModeUi();
        }

        private void RadioSyncUnified_Checked(object sender, RoutedEventArgs e)
        {
            UpdateModeUi();
        }

        /// <summary>
        /// The UI is refreshed even while initialising so the panels match the loaded mode, but
        /// only a user change marks the page as unsaved.
        /// </summary>
        private void ApplyLightModeSelection()
        {
            UpdateModeUi();

            if (_isInitializing)
            {
                return;
            }

            SetPendingChanges(true, LanguageHelper.GetString("LightingSaveHintModeChanged"));
        }

        private void UpdateModeUi()
        {
            var isSyncMode = IsSyncModeSelected;
            // Follow is offered only when connected in external (read-only) mode, and Unified only
            // when connected and writable; the two can never both be true.
            var allowSyncFollow = _isOpenRgbConnected && _isOpenRgbReadOnly;
            var allowSyncUnified = _isOpenRgbConnected && !_isOpenRgbReadOnly;

            if (RadioSync != null)
            {
                // Sync stays selectable while connected or still detecting, and also when it is
                // already checked so a saved sync setting is never locked out.
                RadioSync.IsEnabled = _isOpenRgbConnected || _isOpenRgbDetecting || RadioSync.IsChecked == true;
                RadioSync.Opacity = RadioSync.IsEnabled || isSyncMode ? 1 : 0.45;
            }

            if (SyncStrategyPanel != null)
            {
                SyncStrategyPanel.Visibility = isSyncMode ? Visibility.Visible : Visibility.Collapsed;
            }

            if (isSyncMode)
            {
                UpdateSyncStrategySelection(allowSyncFollow, allowSyncUnified);
            }

            if (ColorPanelDescription != null)
            {
                ColorPanelDescription.Text = isSyncMode
                    ? _isOpenRgbDetecting
                        ? LanguageHelper.GetString("RgbDescriptionDetecting")
                        : !_isOpenRgbConnected
                            ? LanguageHelper.GetString("RgbDescriptionNoConnection")
                            : _isOpenRgbReadOnly
                                ? LanguageHelper.GetString("RgbDescriptionReadOnly")
                                : LanguageHelper.GetString("RgbPanelDescription")
                    : LanguageHelper.GetString("RgbDescriptionAsync");
            }

            if (RgbControlPanel != null)
            {
                // The colour controls are locked only in sync mode with a connected, read-only
                // link; for example, sync plus disconnected leaves them editable.
                RgbControlPanel.IsEnabled = !isSyncMode || allowSyncUnified || !_isOpenRgbConnected;
                RgbControlPanel.Opacity = RgbControlPanel.IsEnabled ? 1 : 0.45;
            }

            if (EffectPanelDescription != null)
            {
                EffectPanelDescription.Text = isSyncMode
                    ? _isOpenRgbDetecting
                        ? LanguageHelper.GetString("EffectDescriptionDetecting")
                        : !_isOpenRgbConnected
                            ? LanguageHelper.GetString("EffectDescriptionNoConnection")
                            : _isOpenRgbReadOnly
                                ? LanguageHelper.GetString("EffectDescriptionReadOnly")
                                : LanguageHelper.GetString("EffectDescriptionWritable")
                    : LanguageHelper.GetString("EffectDescriptionAsync");
            }

            // Effect choice is editable only in independent mode; in sync mode the panel is dimmed
            // and any open popup is closed.
            var isEffectUiEditable = !isSyncMode;

            if (EffectSelectionButtonBorder != null)
            {
                EffectSelectionButtonBorder.IsEnabled = isEffectUiEditable;
                EffectSelectionButtonBorder.Opacity = isEffectUiEditable ? 1 : 0.72;
            }

            if (PanelRainbow != null)
            {
                PanelRainbow.Opacity = isEffectUiEditable ? 1 : 0.72;
            }

            if (!isEffectUiEditable && EffectSelectionPopup != null)
            {
                EffectSelectionPopup.IsOpen = false;
            }

            if (EffectRangeHintText != null)
            {
                EffectRangeHintText.Text = isSyncMode
                    ? LanguageHelper.GetString("EffectRangeHintSync")
                    : LanguageHelper.GetString("EffectRangeHintAsync");
            }
        }

        /// <summary>
        /// Ignores changes the code makes itself; a user drag refreshes the preview and enables
        /// Save.
        /// </summary>
        private void SliderRgb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing)
            {
                return;
            }

            UpdateColorPreview();
            SetPendingChanges(true, LanguageHelper.GetString("LightingSaveHintRgbAdjusted"));
        }

        /// <summary>
        /// One set of handlers serves all three tracks; the sender decides which slider is moved.
        /// The value jumps to the click point first, then capture keeps the drag following the
        /// mouse even outside the track.
        /// </summary>
        private void SliderTrackR_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement trackElement)
            {
                return;
            }

            var slider = GetRgbSliderForTrack(trackElement);
            if (slider == null)
            {
                return;
            }

            UpdateSliderValueFromMousePosition(slider, e.GetPosition(trackElement).X, trackElement.ActualWidth);

            if (trackElement.CaptureMouse())
            {
                _draggingRgbSlider = slider;
                // Marking it handled keeps the transparent slider underneath from also reacting to
                // the press.
                e.Handled = true;
            }
        }

        private void SliderTrackR_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves count only during a drag this page started and while the left button is still
            // down.
            if (_draggingRgbSlider == null || sender is not FrameworkElement trackElement || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            UpdateSliderValueFromMousePosition(_draggingRgbSlider, e.GetPosition(trackElement).X, trackElement.ActualWidth);
        }

        private void SliderTrackR_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement trackElement && _draggingRgbSlider != null)
            {
                trackElement.ReleaseMouseCapture();
                _draggingRgbSlider = null;
            }
        }

        private Slider? GetRgbSliderForTrack(FrameworkElement trackElement)
        {
            if (trackElement == SliderTrackR) return SliderR;
            if (trackElement == SliderTrackG) return SliderG;
            if (trackElement == SliderTrackB) return SliderB;
            return null;
        }

        /// <summary>
        /// Maps the X position to the slider range, clamping to the ends; for example, width 200
        /// and X 50 give ratio 0.25, so 0 + 255 × 0.25 = 63.75. A zero width, as before layout,
        /// leaves the value unchanged.
        /// </summary>
        private static void UpdateSliderValueFromMousePosition(Slider slider, double positionX, double actualWidth)
        {
            if (actualWidth <= 0)
            {
                return;
            }

            var clampedRatio = Math.Max(0, Math.Min(1, positionX / actualWidth));
            slider.Value = slider.Minimum + (slider.Maximum - slider.Minimum) * clampedRatio;
        }

        private void ColorSwatch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button swatch || swatch.Tag is not string tag)
            {
                return;
            }

            ApplyColorFromTag(tag);
        }

        /// <summary>
        /// Expects a tag of three comma-separated byte values; anything else, including a value
        /// over 255, is ignored without change.
        /// </summary>
        private void ApplyColorFromTag(string tag)
        {
            var parts = tag.Split(',');
            if (parts.Length != 3)
            {
                return;
            }

            if (!byte.TryParse(parts[0], out var r) ||
                !byte.TryParse(parts[1], out var g) ||
                !byte.TryParse(parts[2], out var b))
            {
                return;
            }

            // Suppresses three separate ValueChanged passes; the preview and pending state are
            // then updated once below.
            _isInitializing = true;
            SliderR.Value = r;
            SliderG.Value = g;
            SliderB.Value = b;
            _isInitializing = false;

            UpdateColorPreview();
            SetPendingChanges(true, LanguageHelper.GetString("LightingSaveHintRgbAdjusted"));
        }

        private void UpdateColorPreview()
        {
            if (SliderR == null || SliderG == null || SliderB == null)
            {
                return;
            }

            // The byte cast truncates the slider's double value, so 63.75 shows and saves as 63.
            var r = (byte)SliderR.Value;
            var g = (byte)SliderG.Value;
            var b = (byte)SliderB.Value;

            if (TextR != null) TextR.Text = r.ToString();
            if (TextG != null) TextG.Text = g.ToString();
            if (TextB != null) TextB.Text = b.ToString();

            if (ColorPreviewBox != null)
            {
                ColorPreviewBox.Background = new SolidColorBrush(
                    Color.FromRgb(r, g, b));
            }

            UpdateRgbSliderProgress(ProgressColumnR, RemainingColumnR, r);
            UpdateRgbSliderProgress(ProgressColumnG, RemainingColumnG, g);
            UpdateRgbSliderProgress(ProgressColumnB, RemainingColumnB, b);
        }

        /// <summary>
        /// Splits the track in the ratio value : 255 − value using star widths; for example, 64
        /// gives 64* filled and 191* remaining, and 0 leaves the fill column empty.
        /// </summary>
        private static void UpdateRgbSliderProgress(ColumnDefinition? progressColumn, ColumnDefinition? remainingColumn, byte value)
        {
            if (progressColumn == null || remainingColumn == null)
            {
                return;
            }

            progressColumn.Width = new GridLength(value, GridUnitType.Star);
            remainingColumn.Width = new GridLength(255 - value, GridUnitType.Star);
        }

        private void UpdateEffectIndexUi()
        {
            if (EffectSelectionListBox != null)
            {
                // Guards the selection change so EffectSelectionListBox_MouseLeftButtonUp cannot
                // take it as a user pick.
                _isUpdatingEffectSelection = true;
                var effectOption = GetEffectOption(_effectIndex);
                EffectSelectionListBox.SelectedItem = effectOption;
                UpdateEffectSelectionText(effectOption);
                _isUpdatingEffectSelection = false;
            }
        }

        private void EffectSelectionButtonBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The popup opens only after loading and in independent mode; each click toggles it.
            if (_isInitializing || IsSyncModeSelected || EffectSelectionPopup == null)
            {
                return;
            }

            EffectSelectionPopup.IsOpen = !EffectSelectionPopup.IsOpen;
        }

        /// <summary>
        /// Reads the selection on mouse-up rather than SelectionChanged, so code that sets
        /// SelectedItem does not change _effectIndex or enable Save.
        /// </summary>
        private void EffectSelectionListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isInitializing || _isUpdatingEffectSelection || IsSyncModeSelected)
            {
                return;
            }

            if (EffectSelectionListBox?.SelectedItem is not LightEffectOption option)
            {
                return;
            }

            _effectIndex = option.Value;
            UpdateEffectSelectionText(option);

            if (EffectSelectionPopup != null)
            {
                EffectSelectionPopup.IsOpen = false;
            }

            SetPendingChanges(
                true,
                option.Value == EffectOffValue
                    ? LanguageHelper.GetString("LightingSaveHintEffectOffPending")
                    : LanguageHelper.GetString("LightingSaveHintEffectAdjusted"));
        }

        private void UpdateEffectSelectionText(object? selectedItem)
        {
            if (EffectSelectionCurrentText != null)
            {
                // ToString returns the option label; a null selection shows the "off" text.
                EffectSelectionCurrentText.Text = selectedItem?.ToString() ?? LanguageHelper.GetString("LightEffectOff");
            }
        }

        /// <summary>
        /// Loads the settings fresh and overwrites only the lighting fields, so other settings
        /// saved elsewhere are kept. The file is saved before anything is sent, so a send failure
        /// still leaves the values stored locally while Save stays enabled.
        /// </summary>
        private async void SaveLightingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = AppSettings.Load();
                settings.Lighting.LightMode = IsSyncModeSelected ? SyncMode : AsyncMode;
                settings.Lighting.LightColorR = (byte)SliderR.Value;
                settings.Lighting.LightColorG = (byte)SliderG.Value;
                settings.Lighting.LightColorB = (byte)SliderB.Value;
                settings.Lighting.LightEffectIndex = NormalizeEffectIndex(_effectIndex);
                settings.Save();

                var hardwareDataManager = Client.Services.HardwareDataManager.Instance;
                // Mode, colour and effect are sent in that order, followed by the settings path,
                // so the service can reread the whole file after the individual updates.
                await hardwareDataManager.SendLightModeChanged(settings.Lighting.LightMode);
                await hardwareDataManager.SendLightColorChanged(
                    settings.Lighting.LightColorR,
                    settings.Lighting.LightColorG,
                    settings.Lighting.LightColorB);
                await hardwareDataManager.SendLightEffectChanged(settings.Lighting.LightEffectIndex);
                await hardwareDataManager.SendConfigurationChanged(AppSettings.GetSettingsPath());
                SetPendingChanges(false, LanguageHelper.GetString("LightingSaveHintSaved"));
            }
            catch (Exception ex)
            {
                SetPendingChanges(true, string.Format(LanguageHelper.GetString("LightingSaveHintSaveFailedFormat"), ex.Message));
            }
        }

        private void OnOpenRgbStatusUpdated(OpenRgbStatusMessage status)
        {
            // Runs the update on the page's dispatcher thread so the controls can be touched
            // whichever thread raised the event.
            Dispatcher.Invoke(() =>
            {
                if (StatusDot == null || StatusLabel == null) return;

                _isOpenRgbConnected = status.IsConnected;
                // Read-only applies only while connected; a disconnected status always clears it.
                _isOpenRgbReadOnly = status.IsConnected && status.IsExternalMode;
                // Detecting is identified by comparing the status text with the localised
                // detecting string, so it depends on both sides using the same language text.
                _isOpenRgbDetecting = !status.IsConnected && status.StatusMessage == N90.Shared.Services.LanguageService.GetString("OpenRgbDetecting");

                if (DisableEmbeddedOpenRgbCheckBox != null)
                {
                    var savedInit = _isInitializing;
                    // The checkbox mirrors the service's value; the flag stops its Changed handler
                    // from saving and resending that same value.
                    _isInitializing = true;
                    DisableEmbeddedOpenRgbCheckBox.IsChecked = status.DisableEmbeddedOpenRgb;
                    _isInitializing = savedInit;
                }

                if (status.IsConnected)
                {
                    StatusDot.Background = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x88));
                    StatusLabel.Text = status.StatusMessage;
                    FollowColorPreview.Background = new SolidColorBrush(Color.FromRgb(status.CurrentR, status.CurrentG, status.CurrentB));
                    FollowColorText.Text = string.Format(LanguageHelper.GetString("OpenRgbFollowColorFormat"), status.CurrentR, status.CurrentG, status.CurrentB);
                }
                else
                {
                    StatusDot.Background = new SolidColorBrush(Color.FromRgb(0xC8, 0x32, 0x32));
                    StatusLabel.Text = status.StatusMessage;
                    FollowColorPreview.Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
                    FollowColorText.Text = "—";
                }

                // Runs after the three state fields are set, since they decide which strategies
                // and panels are enabled.
                UpdateModeUi();
            });
        }

        /// <summary>
        /// Unlike the other controls, this option is saved and sent right away rather than waiting
        /// for the Save button.
        /// </summary>
        private async void DisableEmbeddedOpenRgbCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || DisableEmbeddedOpenRgbCheckBox == null) return;
            var isChecked = DisableEmbeddedOpenRgbCheckBox.IsChecked == true;
            try
            {
                var settings = AppSettings.Load();
                settings.DisableEmbeddedOpenRgb = isChecked;
                settings.Save();

                // Shows a neutral detecting state until the status requested below comes back
                // through OnOpenRgbStatusUpdated and replaces it.
                StatusLabel.Text = LanguageHelper.GetString("DetectingOpenRgb");
                StatusDot.Background = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));

                await Client.Services.HardwareDataManager.Instance.SendEmbeddedOpenRgbDisabledChanged(isChecked);
                await Client.Services.HardwareDataManager.Instance.RequestOpenRgbStatusAsync();
            }
            catch (Exception ex)
            {
                StatusLabel.Text = string.Format(LanguageHelper.GetString("LightingSaveHintSaveFailedFormat"), ex.Message);
            }
        }

        ~LightingPage()
        {
            // Detaches the handler the constructor attached to the shared HardwareDataManager
            // event.
            Client.Services.HardwareDataManager.Instance.OpenRgbStatusUpdated -= OnOpenRgbStatusUpdated;
        }

        /// <summary>
        /// One entry in the effect list; ToString returns Label so the ListBox and selection text
        /// can show it without a template, and selection compares instances by reference.
        /// </summary>
        private sealed class LightEffectOption
        {
            public LightEffectOption(string label, int value)
            {
                Label = label;
                Value = value;
            }

            public string Label { get; }

            public int Value { get; }

            public override string ToString() => Label;
        }
    }
}
