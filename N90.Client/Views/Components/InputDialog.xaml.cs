/*
 * Provides a modal text prompt. Show builds an InputDialog, places it in a borderless, topmost,
 * centred 600×350 window and runs ShowDialog through a dispatcher, so the caller waits until the
 * user answers. The control binds its Title, Placeholder and InputText dependency properties in
 * its own XAML and hides the placeholder whenever the box has text. OK, Cancel, Escape and
 * Ctrl+Enter all raise one DialogResult event. Show handles that event by closing the window and
 * then passing the confirm flag and the current text to the caller's callback.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using N90.Shared.Services;

namespace N90.Client.Views.Components
{
    public partial class InputDialog : UserControl
    {
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
        
        /// <summary>
        /// Shown in the dialog header; Show also copies the same string to the host window's Title.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(InputDialog), 
                new PropertyMetadata("Enter Content"));

        public string InputText
        {
            get { return (string)GetValue(InputTextProperty); }
            set { SetValue(InputTextProperty, value); }
        }

        /// <summary>
        /// Bound two-way with UpdateSourceTrigger=PropertyChanged, so it holds the box's text after
        /// every keystroke and is the value both buttons report.
        /// </summary>
        public static readonly DependencyProperty InputTextProperty =
            DependencyProperty.Register("InputText", typeof(string), typeof(InputDialog), 
                new PropertyMetadata(string.Empty));

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        /// <summary>
        /// Show never sets this, so dialogs opened through Show always display this default hint.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register("Placeholder", typeof(string), typeof(InputDialog), 
                new PropertyMetadata("Enter text..."));

        /// <summary>
        /// Raised once for each OK, Cancel, Escape or Ctrl+Enter; with no handler attached, raising
        /// it does nothing.
        /// </summary>
        public event EventHandler<DialogResultEventArgs> DialogResult;
        
        public InputDialog()
        {
            try
            {
                InitializeComponent();
                
                this.Loaded += InputDialog_Loaded;
            }
            catch (Exception ex)
            {
                // Logged through Logger and rethrown unchanged, so a failed XAML load still
                // reaches whoever created the control.
                Logger.LogError(ex, "InputDialog XAML loading failed");
                throw;
            }
        }
        
        /// <summary>
        /// Runs once the control is in a window. It syncs the placeholder with any preset text,
        /// focuses the box and selects preset text so typing replaces it; for example, a default of
        /// Gaming opens highlighted.
        /// </summary>
        private void InputDialog_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePlaceholderVisibility();
            
            InputTextBox.Focus();
            
            if (!string.IsNullOrEmpty(InputTextBox.Text))
            {
                InputTextBox.SelectAll();
            }
            
            // Key handling is attached here rather than in the constructor, so it only takes
            // effect after the control has loaded.
            this.KeyDown += InputDialog_KeyDown;
        }
        
        /// <summary>
        /// Plain Enter is left alone because the box has AcceptsReturn and inserts a line break;
        /// only Ctrl+Enter confirms, and Escape cancels.
        /// </summary>
        private void InputDialog_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                CancelButton_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.Enter && 
                     (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                ConfirmButton_Click(this, new RoutedEventArgs());
            }
        }

        private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholderVisibility();
        }

        /// <summary>
        /// The null check covers TextChanged firing while InitializeComponent is still assigning
        /// the named elements.
        /// </summary>
        private void UpdatePlaceholderVisibility()
        {
            if (PlaceholderTextBlock != null && InputTextBox != null)
            {
                PlaceholderTextBlock.Visibility = string.IsNullOrEmpty(InputTextBox.Text) 
                    ? Visibility.Visible 
                    : Visibility.Collapsed;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult?.Invoke(this, new DialogResultEventArgs(true, InputText));
        }

        /// <summary>
        /// Cancel still passes the current text, so callers must check IsConfirmed rather than the
        /// text.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult?.Invoke(this, new DialogResultEventArgs(false, InputText));
        }

        /// <summary>
        /// Display custom input dialog
        /// </summary>
        /// <param name="title">Dialog title</param>
        /// <param name="defaultText">Default text</param>
        /// <param name="callback">Callback function, returns true for confirm, false for cancel</param>
        public static void Show(string title, string defaultText = "", Action<bool, string> callback = null)
        {
            Window dialogWindow = null;
            
            try
            {
                var dialog = new InputDialog
                {
                    Title = title,
                    InputText = defaultText
                };

                dialogWindow = new Window
                {
                    Content = dialog,
                    Title = title,
                    
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Width = 600,
                    Height = 350,
                    
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Topmost = true
                };

                // Closes the window before running the callback, so the callback runs with the
                // dialog already dismissed; with a null callback, the handler only closes the
                // window. A window closed any other way, such as by Alt+F4, reports a cancel.
                var answered = false;
                dialog.DialogResult += (s, args) =>
                {
                    answered = true;
                    dialogWindow.Close();
                    callback?.Invoke(args.IsConfirmed, args.InputText);
                };
                dialogWindow.Closed += (s, args) =>
                {
                    if (!answered) callback?.Invoke(false, dialog.InputText);
                };

                // Uses the current thread's dispatcher when no WPF Application exists. Invoke is
                // synchronous, so Show returns only after ShowDialog ends.
                var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        dialogWindow.ShowDialog();
                    }
                    catch (Exception dialogEx)
                    {
                        // Wrapped here and again by the outer catch, so a ShowDialog error sits
                        // two InnerException levels down for the caller.
                        throw new Exception("Custom dialog loading failed, error details: " + dialogEx.Message + "\n\nPlease check error.log file for detailed information", dialogEx);
                    }
                });
            }
            catch (Exception ex)
            {
                try
                {
                    // Logging to the Documents folder is best effort: any failure to write the
                    // file is swallowed so that the dialog error is the one rethrown.
                    File.AppendAllText(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 
                        "N90_Error.log"), 
                        $"[{DateTime.Now}] InputDialog display failed: {ex}\n");
                }
                catch
                {
                }
                
                throw new Exception("Custom dialog loading failed: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Carries the outcome of one answer: the confirm flag and the text as it stood at that moment.
    /// </summary>
    public class DialogResultEventArgs : EventArgs
    {
        public bool IsConfirmed { get; }
        public string InputText { get; }

        public DialogResultEventArgs(bool isConfirmed, string inputText)
        {
            IsConfirmed = isConfirmed;
            InputText = inputText;
        }
    }

    /// <summary>
    /// Usage example
    /// </summary>
    public static class InputDialogExample
    {
        public static void ShowInputDialog()
        {
            // Shows the callback contract: isConfirmed chooses the branch, and inputText is the
            // edited text.
            InputDialog.Show("请输入自定义字符串", "Gaming", (isConfirmed, inputText) =>
            {
                if (isConfirmed)
                {
                    MessageBox.Show($"您输入的内容是: {inputText}", "确认");
                }
                else
                {
                    MessageBox.Show("用户取消了输入", "取消");
                }
            });
        }
        
        public static void OnEditButtonClick(object sender, RoutedEventArgs e)
        {
            InputDialog.Show("编辑自定义字符串", "当前值", (isConfirmed, inputText) =>
            {
            });
        }
        
        public static void ShowConfigEditDialog()
        {
            InputDialog.Show("编辑配置信息", "请输入新的配置值...", (isConfirmed, inputText) =>
            {
                if (isConfirmed)
                {
                    try
                    {
                        MessageBox.Show("配置已保存", "成功");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"保存失败: {ex.Message}", "错误");
                    }
                }
            });
        }
    }
}
