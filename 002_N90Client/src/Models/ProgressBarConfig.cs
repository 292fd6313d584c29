namespace N90.Client.Models
{
    /// <summary>
    /// 进度条配置类
    /// 用于管理不同类型数据的进度条显示配置
    /// </summary>
    public class ProgressBarConfig
    {
        /// <summary>
        /// 数据类型
        /// </summary>
        public ProgressBarDataType DataType { get; set; }

        /// <summary>
        /// 最大值（用于进度计算）
        /// </summary>
        public double MaxValue { get; set; }

        /// <summary>
        /// 最小值（用于进度计算）
        /// </summary>
        public double MinValue { get; set; } = 0;

        /// <summary>
        /// 单位（显示用）
        /// </summary>
        public string Unit { get; set; } = "";

        /// <summary>
        /// 是否为温度数据（需要自动转换单位）
        /// </summary>
        public bool IsTemperature { get; set; }

        /// <summary>
        /// 小数位数（显示用）
        /// </summary>
        public int DecimalPlaces { get; set; } = 0;

        /// <summary>
        /// 进度条颜色
        /// </summary>
        public string ProgressColor { get; set; } = "#B8B8B8";
    }
}
