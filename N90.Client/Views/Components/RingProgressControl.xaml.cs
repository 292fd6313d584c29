/*
 * Shows a value as a ring of ten image segments plus a formatted text, with each segment standing
 * for ten percent. A change to Value redraws both the segments and the text, while a change to
 * ShowPercentSign or ValueFormat redraws only the text. All three changes arrive through static
 * property callbacks that forward to the instance. The segment list is built right after
 * InitializeComponent, because UpdateProgress depends on it and the named images exist only from
 * then on.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace N90.Client.Views.Components
{
    /// <summary>
    /// RingProgressControl.xaml 的交互逻辑
    /// </summary>
    public partial class RingProgressControl : UserControl
    {
        /// <summary>
        /// 进度段图片列表
        /// </summary>
        private List<Image> _segmentImages;

        #region 依赖属性
        
        /// <summary>
        /// Value依赖属性
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(RingProgressControl),
                new PropertyMetadata(0.0, OnValueChanged));

        /// <summary>
        /// Label依赖属性
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(RingProgressControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// ShowPercentSign依赖属性
        /// </summary>
        public static readonly DependencyProperty ShowPercentSignProperty =
            DependencyProperty.Register("ShowPercentSign", typeof(bool), typeof(RingProgressControl),
                new PropertyMetadata(true, OnShowPercentSignChanged));

        /// <summary>
        /// ValueFormat依赖属性
        /// </summary>
        public static readonly DependencyProperty ValueFormatProperty =
            DependencyProperty.Register("ValueFormat", typeof(string), typeof(RingProgressControl),
                new PropertyMetadata("F0", OnValueFormatChanged)); // 默认显示整数

        /// <summary>
        /// 数值属性 (0-100)
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// 标签属性
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// 是否显示百分号属性
        /// </summary>
        public bool ShowPercentSign
        {
            get { return (bool)GetValue(ShowPercentSignProperty); }
            set { SetValue(ShowPercentSignProperty, value); }
        }

        /// <summary>
        /// 数值格式属性 (如 "F0" 显示整数, "F1" 显示一位小数)
        /// </summary>
        public string ValueFormat
        {
            // Any .NET numeric format string works here. The result follows the current culture,
            // so "F1" may use a comma as the decimal separator.
            get { return (string)GetValue(ValueFormatProperty); }
            set { SetValue(ValueFormatProperty, value); }
        }

        #endregion

        #region 构造函数
        
        public RingProgressControl()
        {
            InitializeComponent();
            
            // 初始化段列表
            _segmentImages = new List<Image>
            {
                Segment1, Segment2, Segment3, Segment4, Segment5,
                Segment6, Segment7, Segment8, Segment9, Segment10
            };
            
            // 设置初始状态
            this.Loaded += (sender, e) => UpdateProgress();
        }

        #endregion

        #region 事件处理
        
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RingProgressControl control)
            {
                // Both the segments and the text follow Value, so both updates run here.
                control.UpdateProgress();
                control.UpdateValueText();
            }
        }

        private static void OnShowPercentSignChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RingProgressControl control)
            {
                control.UpdateValueText();
            }
        }

        private static void OnValueFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RingProgressControl control)
            {
                control.UpdateValueText();
            }
        }

        private void UpdateProgress()
        {
            try
            {
                // 计算应该显示的段数 (每段代表10%，有值时至少显示1段)
                int segmentCount = (int)Math.Ceiling(Math.Max(0, Math.Min(100, Value)) / 10.0);
                
                // 设置每段的可见性
                for (int i = 0; i < _segmentImages.Count; i++)
                {
                    if (_segmentImages[i] != null)
                    {
                        // Segments at or beyond the count are collapsed rather than hidden, so
                        // they take up no layout space.
                        _segmentImages[i].Visibility = i < segmentCount ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the console and swallowed, so the segments stay as they
                // were.
                Console.WriteLine($"更新环形进度时出错: {ex.Message}");
            }
        }

        private void UpdateValueText()
        {
            try
            {
                if (ValueText != null)
                {
                    // 使用指定的格式格式化数值
                    // An invalid format string throws FormatException here, which the catch below
                    // reports while the old text stays on screen; a null format falls back to
                    // general formatting.
                    var formattedValue = Value.ToString(ValueFormat);
                    // Value 75 with "F1" and the sign off gives "75.0"; with the default "F0" and
                    // the sign on it gives "75%". The text is not clamped, so a directly assigned
                    // 150 reads "150%" while all ten segments are lit.
                    ValueText.Text = ShowPercentSign ? $"{formattedValue}%" : formattedValue;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新数值文本时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置进度值
        /// </summary>
        /// <param name="targetValue">目标值 (限制在0-100)</param>
        public void SetValue(double targetValue)
        {
            // 直接设置 Value 属性，让 OnValueChanged 处理更新
            Value = Math.Max(0, Math.Min(100, targetValue));
        }

        /// <summary>
        /// 重置进度为0
        /// </summary>
        public void Reset()
        {
            // Setting 0 redraws through OnValueChanged only if Value was not already 0.
            Value = 0;
        }

        /// <summary>
        /// 重置进度为100
        /// </summary>
        public void SetFull()
        {
            Value = 100;
        }

        #endregion
    }
}
