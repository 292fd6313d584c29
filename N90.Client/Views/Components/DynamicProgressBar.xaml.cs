/*
 * Draws one labelled bar whose fill width and value text are derived from Value by
 * ProgressBarConfigManager, keyed by DataType. Each dependency property has a static callback that
 * forwards to an instance handler, and each handler redraws only the parts that depend on that
 * property. The fill width is measured against the actual width of BackgroundBar, so it is
 * recalculated on SizeChanged and Loaded as well. For temperature types, each bar reads the unit
 * from its own TemperatureUnitService, and that setting takes precedence over the UseFahrenheit
 * property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using N90.Client.Models;
using N90.Shared.Services;

namespace N90.Client.Views.Components
{
    /// <summary>
    /// 动态进度条组件
    /// </summary>
    public partial class DynamicProgressBar : UserControl
    {
        #region 依赖属性
        
        /// <summary>
        /// 数据类型依赖属性
        /// </summary>
        public static readonly DependencyProperty DataTypeProperty =
            DependencyProperty.Register("DataType", typeof(ProgressBarDataType), typeof(DynamicProgressBar),
                new PropertyMetadata(ProgressBarDataType.CPUTemperature, OnDataTypeChanged));

        /// <summary>
        /// 当前值依赖属性
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(DynamicProgressBar),
                new PropertyMetadata(0.0, OnValueChanged));

        /// <summary>
        /// 标签文本依赖属性
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(DynamicProgressBar),
                new PropertyMetadata("LABEL", OnLabelChanged));

        /// <summary>
        /// 是否使用华氏度依赖属性
        /// </summary>
        public static readonly DependencyProperty UseFahrenheitProperty =
            DependencyProperty.Register("UseFahrenheit", typeof(bool), typeof(DynamicProgressBar),
                new PropertyMetadata(false, OnUseFahrenheitChanged));

        #endregion

        #region 属性

        /// <summary>
        /// 数据类型
        /// </summary>
        public ProgressBarDataType DataType
        {
            get { return (ProgressBarDataType)GetValue(DataTypeProperty); }
            set { SetValue(DataTypeProperty, value); }
        }

        /// <summary>
        /// 当前值
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// 标签文本
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// 是否使用华氏度
        /// </summary>
        public bool UseFahrenheit
        {
            get { return (bool)GetValue(UseFahrenheitProperty); }
            set { SetValue(UseFahrenheitProperty, value); }
        }
        
        #endregion

        /// <summary>
        /// Holds the configuration cached for the current DataType. It is replaced whenever
        /// DataType changes, and each draw step checks it for null before use.
        /// </summary>
        private ProgressBarConfig _config;
        /// <summary>
        /// Each bar creates its own instance, so RefreshTemperatureUnit must be called on every bar
        /// for all of them to pick up a new setting.
        /// </summary>
        private readonly TemperatureUnitService _temperatureUnitService;

        /// <summary>
        /// 构造函数
        /// </summary>
        public DynamicProgressBar()
        {
            // Values set as XAML attributes are applied after this constructor runs, so DataType
            // is still the CPUTemperature default here. OnDataTypeChanged replaces the config once
            // the real type is set.
            InitializeComponent();
            
            // 初始化温度单位服务
            _temperatureUnitService = new TemperatureUnitService();
            
            // 初始化配置
            _config = ProgressBarConfigManager.GetConfig(DataType);
            
            // 监听尺寸变化
            SizeChanged += UserControl_SizeChanged;
            // Before the first layout pass, ActualWidth is 0 and UpdateProgress falls back to
            // 200px. Loaded redraws the bar once real widths exist.
            Loaded += UserControl_Loaded;
            
            // 初始化显示
            UpdateDisplay();
        }

        #region 依赖属性改变事件处理

        /// <summary>
        /// 数据类型改变时的处理
        /// </summary>
        private static void OnDataTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DynamicProgressBar progressBar)
            {
                // Every static callback follows the same pattern: it casts the sender and calls
                // the instance method of the same name.
                progressBar.OnDataTypeChanged();
            }
        }

        /// <summary>
        /// 当前值改变时的处理
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DynamicProgressBar progressBar)
            {
                progressBar.OnValueChanged();
            }
        }

        /// <summary>
        /// 标签文本改变时的处理
        /// </summary>
        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DynamicProgressBar progressBar)
            {
                progressBar.OnLabelChanged();
            }
        }

        /// <summary>
        /// 华氏度设置改变时的处理
        /// </summary>
        private static void OnUseFahrenheitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DynamicProgressBar progressBar)
            {
                progressBar.OnUseFahrenheitChanged();
            }
        }

        /// <summary>
        /// 数据类型改变时的实例处理
        /// </summary>
        private void OnDataTypeChanged()
        {
            // Both scaling and formatting depend on the type, so the config is reloaded and all
            // three parts are redrawn.
            _config = ProgressBarConfigManager.GetConfig(DataType);
            UpdateDisplay();
        }

        /// <summary>
        /// 当前值改变时的实例处理
        /// </summary>
        private void OnValueChanged()
        {
            // A new value changes both the fill width and the text; the label does not depend on
            // it.
            UpdateProgress();
            UpdateValueText();
        }

        /// <summary>
        /// 标签文本改变时的实例处理
        /// </summary>
        private void OnLabelChanged()
        {
            UpdateLabelText();
        }

        /// <summary>
        /// 华氏度设置改变时的实例处理
        /// </summary>
        private void OnUseFahrenheitChanged()
        {
            // Only the text changes. The fill percentage is computed from the Celsius value
            // whatever unit is displayed.
            UpdateValueText();
        }
        
        #endregion

        #region 更新方法

        /// <summary>
        /// 更新整个进度条显示
        /// </summary>
        private void UpdateDisplay()
        {
            UpdateProgress();
            UpdateLabelText();
            UpdateValueText();
        }

        /// <summary>
        /// 更新进度条长度
        /// </summary>
        private void UpdateProgress()
        {
            try
            {
                if (ProgressBar != null && BackgroundBar != null && _config != null)
                {
                    // For example, 60% on a 300px background gives a 180px fill. Only the lower
                    // bound is enforced here, so a percentage above 100 gives a fill wider than
                    // the background.
                    double progressPercentage = ProgressBarConfigManager.CalculateProgressPercentage(DataType, Value);
                    
                    // 计算进度条宽度（基于背景条的实际宽度）
                    double backgroundWidth = BackgroundBar.ActualWidth;
                    // This covers the period before layout, when ActualWidth is still 0.
                    if (backgroundWidth <= 0)
                    {
                        // 如果背景条宽度无效，使用默认宽度
                        backgroundWidth = 200;
                    }
                    
                    double progressWidth = backgroundWidth * (progressPercentage / 100.0);
                    
                    // 设置进度条宽度
                    ProgressBar.Width = Math.Max(0, progressWidth);
                }
            }
            catch (Exception ex)
            {
                // The error is written to the console and swallowed, and the fill keeps its
                // previous width.
                Console.WriteLine($"更新进度条宽度时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新标签文本
        /// </summary>
        private void UpdateLabelText()
        {
            try
            {
                if (LabelText != null)
                {
                    LabelText.Text = Label;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新标签文本时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新值文本
        /// </summary>
        private void UpdateValueText()
        {
            try
            {
                if (ValueText != null && _config != null)
                {
                    // 优先使用温度单位服务的设置（仅对温度进度条生效）
                    // 电压和功耗等绝对值进度条不应该受华氏度设置影响
                    bool useFahrenheit = UseFahrenheit;
                    // Temperature bars ignore the UseFahrenheit property in favour of the service.
                    // Every other type uses the property, which has no effect on voltage or power
                    // text.
                    if (_config.IsTemperature && _temperatureUnitService != null)
                    {
                        useFahrenheit = _temperatureUnitService.UseFahrenheit;
                    }
                    
                    string displayValue = ProgressBarConfigManager.FormatDisplayValue(DataType, Value, useFahrenheit);
                    ValueText.Text = displayValue;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新值文本时出错: {ex.Message}");
            }
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 设置当前值
        /// </summary>
        /// <param name="value">新值</param>
        public void SetValue(double value)
        {
            // Setting the property raises the change callback only when the value differs, so
            // passing the same value again does not redraw.
            Value = value;
        }

        /// <summary>
        /// 刷新温度单位设置
        /// </summary>
        public void RefreshTemperatureUnit()
        {
            if (_temperatureUnitService != null)
            {
                // Reloads the unit setting into this bar's own service. Only temperature bars need
                // their text redrawn afterwards, and the width stays the same.
                _temperatureUnitService.ApplyTemperatureUnitSetting();
                if (_config?.IsTemperature == true)
                {
                    UpdateValueText();
                }
            }
        }

        /// <summary>
        /// 手动刷新进度条（用于外部调用）
        /// </summary>
        public void RefreshProgress()
        {
            // Recalculates the fill against the current background width without touching either
            // text.
            UpdateProgress();
        }
        
        #endregion

        #region 事件处理

        /// <summary>
        /// 控件尺寸改变时的处理
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any resize of the control changes the available width, so the fill is recalculated.
            UpdateProgress();
        }

        /// <summary>
        /// 控件加载完成时的处理
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded is the first point where the named elements have real sizes, so all three
            // parts are drawn again.
            UpdateDisplay();
        }
        
        #endregion
    }
}
