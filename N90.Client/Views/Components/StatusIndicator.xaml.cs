/*
 * A toggle for one kind of reading, named by DataType, that reports each user flip through
 * StatusChanged. On load it sets its own state from the saved show preference. The preference is
 * looked up under a key produced by MapDataTypeToMainWindowConvention, because some names differ
 * from the ones used elsewhere, but StatusChanged carries the unmapped DataType. Setting
 * DisableAutoLoad before load keeps whatever IsChecked was given instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace N90.Client.Views.Components
{
    /// <summary>
    /// StatusIndicator.xaml 的交互逻辑
    /// </summary>
    public partial class StatusIndicator : UserControl
    {
        #region 依赖属性
        
        /// <summary>
        /// 是否选中依赖属性
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool), typeof(StatusIndicator),
                new PropertyMetadata(false, OnIsCheckedChanged));

        /// <summary>
        /// 数据类型依赖属性
        /// </summary>
        public static readonly DependencyProperty DataTypeProperty =
            DependencyProperty.Register("DataType", typeof(string), typeof(StatusIndicator),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// 是否禁用自动加载依赖属性
        /// </summary>
        public static readonly DependencyProperty DisableAutoLoadProperty =
            DependencyProperty.Register("DisableAutoLoad", typeof(bool), typeof(StatusIndicator),
                new PropertyMetadata(false));

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }
        
        /// <summary>
        /// 数据类型
        /// </summary>
        public string DataType
        {
            // An empty DataType, which is the default, skips the preference lookup on load, and
            // StatusChanged then reports an empty string.
            get { return (string)GetValue(DataTypeProperty); }
            set { SetValue(DataTypeProperty, value); }
        }
        
        /// <summary>
        /// 是否禁用自动加载
        /// </summary>
        public bool DisableAutoLoad
        {
            // This is read only inside the Loaded handler, so it must be set before the control
            // loads to have any effect.
            get { return (bool)GetValue(DisableAutoLoadProperty); }
            set { SetValue(DisableAutoLoadProperty, value); }
        }

        #endregion

        #region 事件
        
        /// <summary>
        /// 状态改变事件
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        #endregion

        #region 构造函数
        
        public StatusIndicator()
        {
            InitializeComponent();
            
            // 初始化时自动加载用户偏好
            this.Loaded += StatusIndicator_Loaded;
        }
        
        /// <summary>
        /// WPF can raise Loaded again each time the control re-enters the visual tree. Each time,
        /// IsChecked is overwritten with the stored value.
        /// </summary>
        private void StatusIndicator_Loaded(object sender, RoutedEventArgs e)
        {
            // 如果禁用自动加载，则跳过
            if (DisableAutoLoad) return;
            
            // 自动从HardwareDataManager获取用户偏好的显示状态
            // 获取并使用主窗体的数据类型映射约定
            if (!string.IsNullOrEmpty(DataType))
            {
                string mappedDataType = MapDataTypeToMainWindowConvention(DataType);
                // Assigning IsChecked here does not raise StatusChanged, which only a click does,
                // so loading a preference is never reported as a user change.
                this.IsChecked = Services.HardwareDataManager.Instance.GetUserShowPreference(mappedDataType);
            }
        }

        /// <summary>
        /// 将N90_PAGE数据类型映射到主窗体的命名约定
        /// </summary>
        /// <param name="n90PageDataType">N90_PAGE中的数据类型</param>
        /// <returns>与主窗体一致的数据类型</returns>
        private string MapDataTypeToMainWindowConvention(string n90PageDataType)
        {
            // Most names pass through unchanged and five are renamed; for example, "DriveUsage"
            // becomes "HDDUsage" and "UsedRAM" becomes "AvailableRAM". Unknown names, including
            // misspellings, fall through unchanged rather than failing.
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
                "UsedRAM" => "AvailableRAM",  // 主窗体中为AvailableRAM
                "DriveTemperature" => "HDDTemperature",
                "DriveUsage" => "HDDUsage",
                "NetworkUploadSpeed" => "UploadSpeed",
                "NetworkDownloadSpeed" => "DownloadSpeed",
                _ => n90PageDataType // 默认情况保持原值
            };
        }

        #endregion

        #region 事件处理
        
        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        
        /// <summary>
        /// The state is flipped before the event is raised, so listeners see the new value: false
        /// becomes true and the args carry true.
        /// </summary>
        private void IndicatorButton_Click(object sender, RoutedEventArgs e)
        {
            // 切换选中状态
            IsChecked = !IsChecked;
            
            // 触发状态改变事件
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(DataType, IsChecked));
        }

        #endregion
    }

    /// <summary>
    /// 状态改变事件参数
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 数据类型
        /// </summary>
        public string DataType { get; }
        
        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsChecked { get; }
        
        /// <summary>
        /// Both values are fixed at construction, so handlers cannot alter what other handlers
        /// receive.
        /// </summary>
        public StatusChangedEventArgs(string dataType, bool isChecked)
        {
            DataType = dataType;
            IsChecked = isChecked;
        }
    }
}
