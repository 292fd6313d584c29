/*
 * Drives a lighting control card with three parts: ON/OFF buttons that restyle themselves and
 * raise LightSwitchChanged, a brightness bar drawn as two star-sized grid columns, and an optional
 * popup list for choosing a display mode. Brightness input goes through an invisible Slider laid
 * over the bar. The container's preview mouse handlers turn clicks and captured drags into slider
 * values. The slider's ValueChanged handler then redraws the bar, stores BrightnessValue and
 * raises BrightnessChanged. Hosts push state in through SetLightSwitch, SetBrightness and
 * ConfigureDisplaySelection, and learn of user changes through the three events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace N90.Client.Views.Components
{

    public partial class N90ControlPanel : UserControl
    {
        /// <summary>
        /// Set only while ConfigureDisplaySelection replaces the list items and selection, so the
        /// list click handler ignores clicks during that span.
        /// </summary>
        private bool _isUpdatingDisplaySelection;
        /// <summary>
        /// True only while the slider container holds mouse capture after a left press;
        /// PreviewMouseMove updates the value only while it is set.
        /// </summary>
        private bool _isDraggingBrightnessSlider;

        #region Dependency Properties Definition

        /// <summary>
        /// Default shown until a host sets it; the four string properties are read only by the XAML
        /// bindings.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(N90ControlPanel), 
                new PropertyMetadata("N70"));

        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(string), typeof(N90ControlPanel), 
                new PropertyMetadata("/Resources/Images/img4.png"));

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(string), typeof(N90ControlPanel), 
                new PropertyMetadata("/Resources/Images/img1.png"));

        public static readonly DependencyProperty ControlTitleProperty =
            DependencyProperty.Register("ControlTitle", typeof(string), typeof(N90ControlPanel), 
                new PropertyMetadata("灯光与显示"));

        /// <summary>
        /// Kept in the range 0–100 by SetBrightness. The change callback redraws the bar but never
        /// moves BrightnessSlider, so setting this property directly leaves the hidden slider at
        /// its old value and raises no BrightnessChanged.
        /// </summary>
        public static readonly DependencyProperty BrightnessValueProperty =
            DependencyProperty.Register("BrightnessValue", typeof(double), typeof(N90ControlPanel), 
                new PropertyMetadata(50.0, OnBrightnessValueChanged));

        #endregion

        #region Event Definition

        /// <summary>
        /// Raised on every ON or OFF click, even when the light was already in that state;
        /// SetLightSwitch never raises it.
        /// </summary>
        public event EventHandler<LightSwitchEventArgs> LightSwitchChanged;
        /// <summary>
        /// Raised from the slider's ValueChanged, so both mouse input and SetBrightness trigger it
        /// whenever the slider value actually changes.
        /// </summary>
        public event EventHandler<BrightnessChangedEventArgs> BrightnessChanged;
        /// <summary>
        /// Raised only when the user clicks a list item; ConfigureDisplaySelection does not raise
        /// it.
        /// </summary>
        public event EventHandler<DisplaySelectionChangedEventArgs> DisplaySelectionChanged;

        #endregion

        #region Property Accessors

        /// <summary>
        /// Title of control panel
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Image source path of control panel
        /// </summary>
        public string ImageSource
        {
            get { return (string)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// Icon source path of control panel
        /// </summary>
        public string IconSource
        {
            get { return (string)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        /// <summary>
        /// Title of Running Light Switch Brightness
        /// </summary>
        public string ControlTitle
        {
            get { return (string)GetValue(ControlTitleProperty); }
            set { SetValue(ControlTitleProperty, value); }
        }

        /// <summary>
        /// Current brightness value (0-100)
        /// </summary>
        public double BrightnessValue
        {
            get { return (double)GetValue(BrightnessValueProperty); }
            set { SetValue(BrightnessValueProperty, value); }
        }

        /// <summary>
        /// Current Running Light switch state
        /// </summary>
        public bool IsLightOn { get; private set; } = true;

        #endregion

        public N90ControlPanel()
        {
            InitializeComponent();
            
            // Redraws the bar from BrightnessValue once the control is loaded. Errors are only
            // printed, so after a failure the bar keeps the XAML's 50/50 split.
            this.Loaded += (sender, e) =>
            {
                try
                {
                    if (BrightnessSlider != null)
                    {
                        UpdateSliderProgress(BrightnessValue);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"初始化N90ControlPanel时出错: {ex.Message}");
                }
            };
        }

        /// <summary>
        /// Clamping happens inside UpdateSliderProgress, so a value outside 0–100 is stored as
        /// given but drawn at the nearest end.
        /// </summary>
        private static void OnBrightnessValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is N90ControlPanel panel)
            {
                panel.UpdateSliderProgress((double)e.NewValue);
            }
        }

        #region Event Handling

        private void LightOnButton_Click(object sender, RoutedEventArgs e)
        {
            SetLightState(true);
            LightSwitchChanged?.Invoke(this, new LightSwitchEventArgs(true));
            Console.WriteLine("Running Light switched ON");
        }

        private void LightOffButton_Click(object sender, RoutedEventArgs e)
        {
            SetLightState(false);
            LightSwitchChanged?.Invoke(this, new LightSwitchEventArgs(false));
            Console.WriteLine("Running Light switched OFF");
        }

        /// <summary>
        /// Handles both mouse-driven changes and changes from SetBrightness. The progress update
        /// and the BrightnessValue assignment both redraw the bar. The event value is truncated, so
        /// 67.9 is sent as 67.
        /// </summary>
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is Slider slider)
            {
                try
                {
                    // Re-enters itself on the UI thread and returns, so the code below only runs
                    // with dispatcher access.
                    if (!Dispatcher.CheckAccess())
                    {

                        Dispatcher.Invoke(() =>
                        {
                            BrightnessSlider_ValueChanged(sender, e);
                        });
                        return;
                    }

                    UpdateSliderProgress(slider.Value);
                    
                    BrightnessValue = slider.Value;
                    
                    Console.WriteLine($"亮度已更改为: {slider.Value:F0}%");
                    
                    BrightnessChanged?.Invoke(this, new BrightnessChangedEventArgs((int)slider.Value));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"亮度滑块值改变时出错: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The Slider has Opacity 0 and sits over the drawn bar, so this preview handler sees the
        /// press first and jumps the value to the press point. The event is marked handled, keeping
        /// the Slider's own input logic out, only when capture succeeds.
        /// </summary>
        private void SliderContainer_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var container = sender as FrameworkElement;
            if (container == null || BrightnessSlider == null)
            {
                return;
            }

            var position = e.GetPosition(container);
            UpdateSliderValueFromMousePosition(BrightnessSlider, position.X, container.ActualWidth);

            // Capture keeps move and release events arriving after the pointer leaves the
            // 20-pixel-high container, so a drag past either end clamps to 0 or 100.
            _isDraggingBrightnessSlider = container.CaptureMouse();
            if (_isDraggingBrightnessSlider)
            {
                e.Handled = true;
            }
        }

        private void SliderContainer_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The pressed-button check stops updates once the left button is no longer held, even
            // if the release never reached this container, and the capture check once the capture
            // is lost, so a later drag that only crosses the bar does not move it.
            if (!_isDraggingBrightnessSlider ||
                !(sender is FrameworkElement container) ||
                BrightnessSlider == null ||
                e.LeftButton != System.Windows.Input.MouseButtonState.Pressed ||
                !container.IsMouseCaptured)
            {
                return;
            }

            var position = e.GetPosition(container);
            UpdateSliderValueFromMousePosition(BrightnessSlider, position.X, container.ActualWidth);
        }

        private void SliderContainer_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Releases only a capture this control took; a release with no captured press before
            // it is ignored.
            if (sender is FrameworkElement container && _isDraggingBrightnessSlider)
            {
                container.ReleaseMouseCapture();
                _isDraggingBrightnessSlider = false;
            }
        }

        /// <summary>
        /// Toggles the popup open or closed; clicks are ignored while the selection panel is
        /// collapsed.
        /// </summary>
        private void DisplaySelectionButtonBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DisplaySelectionPanel.Visibility != Visibility.Visible)
            {
                return;
            }

            DisplaySelectionPopup.IsOpen = !DisplaySelectionPopup.IsOpen;
        }

        private void DisplaySelectionListBox_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ignores clicks while ConfigureDisplaySelection is swapping items, and clicks that
            // leave nothing selected.
            if (_isUpdatingDisplaySelection || DisplaySelectionListBox.SelectedItem == null)
            {
                return;
            }

            // The label, the popup close and the event all use the ListBox's current SelectedItem,
            // so the event carries the same object the label shows.
            UpdateDisplaySelectionText(DisplaySelectionListBox.SelectedItem);
            DisplaySelectionPopup.IsOpen = false;
            DisplaySelectionChanged?.Invoke(this, new DisplaySelectionChangedEventArgs(DisplaySelectionListBox.SelectedItem));
        }

        private void UpdateDisplaySelectionText(object selectedItem)
        {
            // A null item shows the LanguageHelper string under the key SlideshowOption; any other
            // item shows its ToString.
            DisplaySelectionCurrentText.Text = selectedItem?.ToString() ?? LanguageHelper.GetString("SlideshowOption");
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Sets IsLightOn and gives the active button a #666666 background with #97D700 text and
        /// the other button black with white text, matching the XAML's initial ON look. Raises no
        /// event.
        /// </summary>
        private void SetLightState(bool isOn)
        {
            IsLightOn = isOn;
            
            if (isOn)
            {
                LightOnButton.Background = new SolidColorBrush(Color.FromRgb(102, 102, 102));
                LightOnButton.Foreground = new SolidColorBrush(Color.FromRgb(151, 215, 0));
                
                LightOffButton.Background = new SolidColorBrush(Colors.Black);
                LightOffButton.Foreground = new SolidColorBrush(Colors.White);
            }
            else
            {
                LightOffButton.Background = new SolidColorBrush(Color.FromRgb(102, 102, 102));
                LightOffButton.Foreground = new SolidColorBrush(Color.FromRgb(151, 215, 0));
                
                LightOnButton.Background = new SolidColorBrush(Colors.Black);
                LightOnButton.Foreground = new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// Splits 100 star units between the two columns. For example, 30 gives 30* green and 70*
        /// grey, so green fills 30% of the bar at any width; 130 clamps to 100, leaving 0* grey.
        /// </summary>
        private void UpdateSliderProgress(double value)
        {
            try
            {
                // Marshals to the UI thread and returns; the recursive call then takes the drawing
                // path.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() =>
                    {
                        UpdateSliderProgress(value);
                    });
                    return;
                }

                if (ProgressColumn != null && RemainingColumn != null)
                {
                    value = Math.Max(0, Math.Min(100, value));
                    
                    ProgressColumn.Width = new GridLength(value, GridUnitType.Star);
                    RemainingColumn.Width = new GridLength(100 - value, GridUnitType.Star);
                }
            }
            catch (InvalidOperationException ioEx)
            {
                Console.WriteLine($"更新滑块进度时发生线程错误: {ioEx.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新滑块进度时出错: {ex.Message}");
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set Running Light switch state (without triggering event)
        /// </summary>
        /// <param name="isOn">Whether to on</param>
        public void SetLightSwitch(bool isOn)
        {
            // Only restyles the buttons and updates IsLightOn; LightSwitchChanged is not raised.
            SetLightState(isOn);
        }

        /// <summary>
        /// Set brightness value
        /// </summary>
        /// <param name="brightness">Brightness value (0-100)</param>
        public void SetBrightness(double brightness)
        {
            // Clamps first, so 150 becomes 100 and -5 becomes 0. It then sets the slider, whose
            // ValueChanged raises BrightnessChanged if the value moved.
            BrightnessValue = Math.Max(0, Math.Min(100, brightness));
            if (BrightnessSlider != null)
            {
                BrightnessSlider.Value = BrightnessValue;
            }
        }

        public void SetDisplaySelectionVisible(bool visible)
        {
            if (!visible)
            {
                // Closes the popup before hiding the panel, so it is not left open over a hidden
                // panel.
                DisplaySelectionPopup.IsOpen = false;
            }

            DisplaySelectionPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Loads the list without raising DisplaySelectionChanged. The label always reflects
        /// selectedItem, and a null selectedItem shows the fallback text.
        /// </summary>
        public void ConfigureDisplaySelection(System.Collections.IEnumerable itemsSource, object selectedItem)
        {
            _isUpdatingDisplaySelection = true;
            DisplaySelectionListBox.ItemsSource = itemsSource;
            DisplaySelectionListBox.SelectedItem = selectedItem;
            UpdateDisplaySelectionText(selectedItem);
            _isUpdatingDisplaySelection = false;
        }

        /// <summary>
        /// Maps a pointer X to the slider range. In a 240-pixel container, X = 60 gives a ratio of
        /// 0.25 and a value of 0 + 100 × 0.25 = 25; X below 0 or beyond the width clamps to 0 or
        /// 100. A width of zero or less leaves the value unchanged.
        /// </summary>
        private static void UpdateSliderValueFromMousePosition(Slider slider, double positionX, double actualWidth)
        {
            if (actualWidth <= 0)
            {
                return;
            }

            double ratio = Math.Max(0, Math.Min(1, positionX / actualWidth));
            slider.Value = slider.Minimum + (slider.Maximum - slider.Minimum) * ratio;
        }

        #endregion
    }

    /// <summary>
    /// Light switch event parameters
    /// </summary>
    public class LightSwitchEventArgs : EventArgs
    {
        public bool IsOn { get; }

        public LightSwitchEventArgs(bool isOn)
        {
            IsOn = isOn;
        }
    }

    /// <summary>
    /// Brightness change event parameters
    /// </summary>
    public class BrightnessChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Whole percent, cast from the slider's double value.
        /// </summary>
        public int Brightness { get; }

        public BrightnessChangedEventArgs(int brightness)
        {
            Brightness = brightness;
        }
    }

    /// <summary>
    /// Display selection change event parameters
    /// </summary>
    public class DisplaySelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The ListBox item object itself, of whatever type the host supplied to
        /// ConfigureDisplaySelection.
        /// </summary>
        public object SelectedItem { get; }

        public DisplaySelectionChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }
    }

    /// <summary>
    /// N90ControlPanel usage example
    /// </summary>
    public class N90ControlPanelExample
    {
        /// <summary>
        /// Create and configure control panel
        /// </summary>
        public static N90ControlPanel CreateControlPanel()
        {
            // Setting BrightnessValue here only draws the bar at 75; the hidden slider keeps its
            // own value until SetBrightness or mouse input sets it.
            var controlPanel = new N90ControlPanel
            {
                Title = "N70",
                ImageSource = "/Resources/Images/img4.png",
                IconSource = "/Resources/Images/img1.png",
                ControlTitle = "Running Light Switch Brightness",
                BrightnessValue = 75.0,
                Width = 270,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            controlPanel.LightSwitchChanged += OnLightSwitchChanged;
            controlPanel.BrightnessChanged += OnBrightnessChanged;

            return controlPanel;
        }

        private static void OnLightSwitchChanged(object sender, LightSwitchEventArgs e)
        {
            Console.WriteLine($"示例：灯光状态改变为 {(e.IsOn ? "开启" : "关闭")}");
        }

        private static void OnBrightnessChanged(object sender, BrightnessChangedEventArgs e)
        {
            Console.WriteLine($"示例：亮度改变为 {e.Brightness}%");
        }

        /// <summary>
        /// Demonstrate API usage comparison
        /// </summary>
        public static void DemonstrateControlMethods(N90ControlPanel controlPanel)
        {
            if (controlPanel == null) return;

            // SetLightSwitch raises no event, while SetBrightness(80) goes through the slider and
            // does raise BrightnessChanged to any subscriber.
            controlPanel.SetLightSwitch(true);
            controlPanel.SetBrightness(80);

            // These assignments only change bound header text and image paths.
            controlPanel.Title = "自定义标题";
            controlPanel.ControlTitle = "自定义控制标题";
            controlPanel.ImageSource = "/Resources/Images/custom_image.png";
            controlPanel.IconSource = "/Resources/Images/custom_icon.png";
        }
    }
}
