/*
 * Builds sample rings in code to show how RingProgressControl is set up and driven. The two
 * factory methods return controls that are not attached to anything: one ring on its own, or four
 * rings side by side in a horizontal StackPanel. The caller must place them in a visual tree. The
 * two Demonstrate methods take an existing ring and change it, either all at once or step by step
 * from a DispatcherTimer on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace N90.Client.Views.Components
{
    /// <summary>
    /// RingProgressControl的使用示例
    /// </summary>
    public class RingProgressControlExample
    {
        /// <summary>
        /// 创建一个基本的进度环示例
        /// </summary>
        public static RingProgressControl CreateRingProgress()
        {
            var ringProgress = new RingProgressControl
            {
                Value = 59,                         // 设置59%
                Label = "CPU Usage",                // 设置标签
                ShowPercentSign = true,             // 显示百分号
                ValueFormat = "F0",                 // 显示整数
                Width = 200,                        // 设置宽度
                Height = 200,                       // 设置高度
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The Value set in the initializer has already redrawn the segments and the text,
            // because the callback fires after the constructor has built the segment list.
            return ringProgress;
        }

        /// <summary>
        /// 创建多个进度环的示例
        /// </summary>
        public static StackPanel CreateMultipleRingProgressExample()
        {
            var container = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // CPU进度环
            var cpuProgress = new RingProgressControl
            {
                Value = 75,
                Label = "CPU",
                ShowPercentSign = true,
                Width = 150,
                Height = 150,
                Margin = new Thickness(10)
            };

            // 内存进度环
            var memoryProgress = new RingProgressControl
            {
                Value = 45,
                Label = "Memory",
                ShowPercentSign = true,
                Width = 150,
                Height = 150,
                Margin = new Thickness(10)
            };

            // 硬盘进度环
            var diskProgress = new RingProgressControl
            {
                Value = 89,
                Label = "Disk",
                ShowPercentSign = true,
                Width = 150,
                Height = 150,
                Margin = new Thickness(10)
            };

            // 温度进度环
            var tempProgress = new RingProgressControl
            {
                Value = 65,
                Label = "Temperature",
                ShowPercentSign = false,
                ValueFormat = "F0",
                Width = 150,
                Height = 150,
                Margin = new Thickness(10)
            };

            container.Children.Add(cpuProgress);
            container.Children.Add(memoryProgress);
            container.Children.Add(diskProgress);
            container.Children.Add(tempProgress);

            return container;
        }

        /// <summary>
        /// 动态更新进度示例（模拟数值逐步上升）
        /// </summary>
        public static void DemonstrateProgressAnimation(RingProgressControl ringProgress)
        {
            if (ringProgress == null) return;

            // 创建定时器模拟数据更新
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };

            // These locals are captured by the tick lambda, so each call gets its own counter and
            // its own timer.
            double currentValue = 0;
            double targetValue = 85;
            double increment = 2;

            timer.Tick += (sender, e) =>
            {
                // The steps run 2, 4, … 84, 86. The check below first passes at 86, after 43 ticks
                // of 100 ms, about 4.3 seconds, and that last value lights nine segments.
                currentValue += increment;
                // SetValue clamps, so the displayed value never exceeds 100 even if the target or
                // the step is raised.
                ringProgress.SetValue(currentValue);

                if (currentValue >= targetValue)
                {
                    // Stopping inside the handler ends the ticks. Calling this method again on the
                    // same ring starts a second timer that counts from 0.
                    timer.Stop();
                }
            };

            timer.Start();
        }


        /// <summary>
        /// 使用示例中的各种方法
        /// </summary>
        public static void DemonstrateControlMethods(RingProgressControl ringProgress)
        {
            if (ringProgress == null) return;

            // 设置进度值
            ringProgress.SetValue(75);

            // 更改标签
            ringProgress.Label = "GPU Usage";

            // 更改显示格式
            ringProgress.ShowPercentSign = false;
            // The sign change above has already made the text "75"; this format change turns it
            // into "75.0", and the segments stay unchanged.
            ringProgress.ValueFormat = "F1"; // 显示一位小数
        }
    }
}
