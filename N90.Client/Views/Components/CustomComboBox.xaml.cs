/*
 * Wraps an inner ComboBox named InternalComboBox and forwards each public dependency property one
 * way into it through static change callbacks. Items can be supplied in three ways: by binding
 * ItemsSource, by assigning a string array to Items, which is wrapped in ComboBoxItem objects, or
 * by calling AddItem. When the inner box changes its selection, the handler copies the selection
 * back into SelectedItem and SelectedIndex and then raises this control's own SelectionChanged.
 * Those writes trigger the change callbacks again, but the values are equal to the inner state, so
 * the loop stops there.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace N90.Client.Views.Components
{
    /// <summary>
    /// 自定义ComboBox组件，使用ComboBoxItem包装结构
    /// </summary>
    public partial class CustomComboBox : UserControl
    {
        #region 依赖属性
        
        /// <summary>
        /// SelectedItem依赖属性
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(CustomComboBox),
                new PropertyMetadata(null, OnSelectedItemChanged));

        /// <summary>
        /// SelectedIndex依赖属性
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(CustomComboBox),
                new PropertyMetadata(-1, OnSelectedIndexChanged));

        /// <summary>
        /// ItemsSource依赖属性（用于数据绑定）
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CustomComboBox),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// DisplayMemberPath依赖属性
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(CustomComboBox),
                new PropertyMetadata(string.Empty, OnDisplayMemberPathChanged));

        /// <summary>
        /// Items依赖属性（用于ComboBoxItem包装）
        /// </summary>
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register("Items", typeof(string[]), typeof(CustomComboBox),
                new PropertyMetadata(null, OnItemsChanged));

        #endregion

        /// <summary>
        /// 选择改变事件
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// 构造函数
        /// </summary>
        public CustomComboBox()
        {
            InitializeComponent();
        }

        #region 属性

        /// <summary>
        /// 选中的项目
        /// </summary>
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// 选中的索引
        /// </summary>
        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        /// <summary>
        /// 数据源
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// 显示路径
        /// </summary>
        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        /// <summary>
        /// 直接添加的项目集合（自动包装为ComboBoxItem）
        /// </summary>
        public string[] Items
        {
            // The change callback runs only when a different array reference is assigned. Editing
            // elements of the current array does not rebuild the list.
            get { return (string[])GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        /// <summary>
        /// 内部ComboBox的Items集合
        /// </summary>
        public ItemCollection InternalItems
        {
            // This exposes the live inner collection, so additions made through it bypass the
            // Items property and its first-item selection.
            get { return InternalComboBox.Items; }
        }

        #endregion

        #region 属性改变事件处理

        /// <summary>
        /// SelectedItem属性改变时的处理
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomComboBox customComboBox)
            {
                // When items are added as ComboBoxItem wrappers, the value must be the wrapper
                // itself and not its Content for the inner box to find it.
                customComboBox.InternalComboBox.SelectedItem = e.NewValue;
            }
        }

        /// <summary>
        /// SelectedIndex属性改变时的处理
        /// </summary>
        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomComboBox customComboBox)
            {
                customComboBox.InternalComboBox.SelectedIndex = (int)e.NewValue;
            }
        }

        /// <summary>
        /// ItemsSource属性改变时的处理
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomComboBox customComboBox)
            {
                // In WPF, ItemsSource and direct items cannot be used together. Setting a non-null
                // source while the inner box holds added items throws InvalidOperationException,
                // and so do AddItem and ClearItems while a source is set.
                customComboBox.InternalComboBox.ItemsSource = e.NewValue as IEnumerable;
            }
        }

        /// <summary>
        /// DisplayMemberPath属性改变时的处理
        /// </summary>
        private static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomComboBox customComboBox)
            {
                // A null path is mapped to an empty string, which makes the inner box display each
                // item's own string form.
                customComboBox.InternalComboBox.DisplayMemberPath = e.NewValue as string ?? string.Empty;
            }
        }

        /// <summary>
        /// Items属性改变时的处理（用于ComboBoxItem包装）
        /// </summary>
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomComboBox customComboBox)
            {
                // A null array clears the list and adds nothing.
                customComboBox.UpdateItems(e.NewValue as string[]);
            }
        }

        /// <summary>
        /// 更新项目集合（使用ComboBoxItem包装）
        /// </summary>
        private void UpdateItems(string[] items)
        {
            // Clearing first makes each new array replace the list instead of appending to it.
            InternalComboBox.Items.Clear();
            
            if (items != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    // Only index 0 is flagged, so {"A","B"} ends with "A" selected. The selection
                    // then flows back into SelectedIndex through the inner SelectionChanged
                    // handler.
                    var comboBoxItem = new ComboBoxItem
                    {
                        Content = items[i],
                        IsSelected = (i == 0) // 默认选中第一个
                    };
                    InternalComboBox.Items.Add(comboBoxItem);
                }
            }
        }

        #endregion

        #region 事件处理

        /// <summary>
        /// 内部ComboBox选择改变时的处理
        /// </summary>
        private void InternalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 更新依赖属性
            SelectedItem = InternalComboBox.SelectedItem;
            // Because the items are ComboBoxItem wrappers, SelectedItem holds the wrapper; callers
            // read its Content or Tag to get the value.
            SelectedIndex = InternalComboBox.SelectedIndex;

            // 触发外部事件
            SelectionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// 添加项目（自动包装为ComboBoxItem）
        /// </summary>
        /// <param name="content">项目内容</param>
        /// <param name="isSelected">是否默认选中</param>
        public void AddItem(object content, bool isSelected = false)
        {
            // Passing isSelected as true moves the selection to the new item. Without it, the
            // current selection stays unchanged.
            var comboBoxItem = new ComboBoxItem
            {
                Content = content,
                IsSelected = isSelected
            };
            InternalComboBox.Items.Add(comboBoxItem);
        }

        /// <summary>
        /// 添加项目（带自定义显示内容）
        /// </summary>
        /// <param name="displayContent">显示内容</param>
        /// <param name="actualValue">实际值</param>
        /// <param name="isSelected">是否默认选中</param>
        public void AddItem(object displayContent, object actualValue, bool isSelected = false)
        {
            // Tag carries the value behind the label, so a caller reads
            // ((ComboBoxItem)SelectedItem).Tag to get it back.
            var comboBoxItem = new ComboBoxItem
            {
                Content = displayContent,
                Tag = actualValue, // 使用Tag存储实际值
                IsSelected = isSelected
            };
            InternalComboBox.Items.Add(comboBoxItem);
        }

        /// <summary>
        /// 清空所有项目
        /// </summary>
        public void ClearItems()
        {
            // This throws while ItemsSource is set, because a bound items collection cannot be
            // modified directly.
            InternalComboBox.Items.Clear();
        }

        /// <summary>
        /// 按内容查找并设置选中项
        /// </summary>
        /// <param name="content">要查找的内容</param>
        public void SetSelectedByContent(object content)
        {
            // The loop casts every entry to ComboBoxItem, so it works only with items added
            // through Items or AddItem. Items from ItemsSource that are not wrappers raise
            // InvalidCastException.
            foreach (ComboBoxItem item in InternalComboBox.Items)
            {
                // Matching uses the Content object's Equals and the first match wins. If nothing
                // matches, or the content is null, the current selection is left as it was.
                if (item.Content?.Equals(content) == true)
                {
                    // Assigning the selection raises the inner SelectionChanged, which updates
                    // SelectedItem and SelectedIndex and notifies subscribers.
                    InternalComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        #endregion
    }
}
