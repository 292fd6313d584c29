/*
 * Draws a navigation entry that switches between a normal look and a selected look and raises its
 * own Click when pressed. Each look sets a border style and a path fill, stroke and stroke width,
 * all taken from named resources. Changes to IsSelected go through a static property callback into
 * UpdateButtonStyle. The mouse enter and leave handlers only recolour the fill, and they leave it
 * alone while the button is selected, so hovering never overrides the selected look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace N90.Client.Views.Components
{
    /// <summary>
    /// NavigationButton.xaml 的交互逻辑
    /// </summary>
    public partial class NavigationButton : UserControl
    {
        #region 依赖属性
        
        /// <summary>
        /// 按钮文本依赖属性
        /// </summary>
        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register("ButtonText", typeof(string), typeof(NavigationButton),
                new PropertyMetadata("Button"));

        /// <summary>
        /// 按钮文本
        /// </summary>
        public string ButtonText
        {
            get { return (string)GetValue(ButtonTextProperty); }
            set { SetValue(ButtonTextProperty, value); }
        }

        /// <summary>
        /// 是否选中依赖属性
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(NavigationButton),
                new PropertyMetadata(false, OnIsSelectedChanged));

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        #endregion

        #region 事件
        
        /// <summary>
        /// 按钮点击事件
        /// </summary>
        public event RoutedEventHandler Click;

        #endregion

        #region 构造函数
        
        public NavigationButton()
        {
            InitializeComponent();
            
            // 添加鼠标事件处理
            this.MouseLeftButtonDown += NavigationButton_MouseLeftButtonDown;
            this.MouseEnter += NavigationButton_MouseEnter;
            this.MouseLeave += NavigationButton_MouseLeave;
        }

        #endregion

        #region 事件处理
        
        private void NavigationButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 触发Click事件
            Click?.Invoke(this, new RoutedEventArgs());
        }

        private void NavigationButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // This guard keeps hovering from replacing the selected fill, so a selected button
            // shows no hover change.
            if (!IsSelected)
            {
                // 增亮背景色
                ButtonPath.Fill = new SolidColorBrush(Color.FromRgb(58, 58, 58)); // 增亮的背景色
            }
        }

        private void NavigationButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!IsSelected)
            {
                // 恢复普通背景色
                ButtonPath.Fill = (System.Windows.Media.Brush)FindResource("NormalFillBrush");
            }
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = (NavigationButton)d;
            instance.UpdateButtonStyle();
        }

        private void UpdateButtonStyle()
        {
            // Deselecting while the pointer is still over the button sets the normal fill, not the
            // hover colour; the lighter fill returns only on the next MouseEnter.
            if (IsSelected)
            {
                // 选中状态样式
                ButtonBorder.Style = (Style)FindResource("SelectedButtonStyle");
                ButtonPath.Fill = (System.Windows.Media.Brush)FindResource("SelectedFillBrush");
                ButtonPath.Stroke = (System.Windows.Media.Brush)FindResource("SelectedStrokeBrush");
                ButtonPath.StrokeThickness = 2;
            }
            else
            {
                // 普通状态样式
                ButtonBorder.Style = (Style)FindResource("NormalButtonStyle");
                ButtonPath.Fill = (System.Windows.Media.Brush)FindResource("NormalFillBrush");
                ButtonPath.Stroke = (System.Windows.Media.Brush)FindResource("NormalStrokeBrush");
                ButtonPath.StrokeThickness = 1;
            }
        }

        #endregion
    }
}
