/*
 * Shows a caller-supplied message in a notice window that has no answer to return, only ways to
 * dismiss it. The constructors wire the close and cancel buttons, and the second one centers the
 * window on an owner. The button handlers swap images or background colors for hover, press and
 * release. Both release handlers just call Close without setting DialogResult. It uses the same
 * topmost-on-first-show and drag-by-border behavior as the confirmation dialog.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DriverDownloader.window {
    /// <summary>
    /// NoWarpTips.xaml 的交互逻辑
    /// </summary>
    public partial class NoWarpTips : Window {
        /// <summary>
        /// This overload has no owner, so placement follows the window's XAML settings.
        /// </summary>
        public NoWarpTips(string content) {
            // 初始化组件
            InitializeComponent();

            // 为 关闭按钮 添加事件处理程序和强制处理程序
            CloseButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(CloseButton_MouseLeftButtonDown),
                true
            );
            // Registering with true means these handlers still run when the button marks the mouse
            // event handled. Without that, the close button's pressed image and its Close call
            // would not happen.
            CloseButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(CloseButton_MouseLeftButtonUp),
                true
            );

            // 为 取消按钮 添加事件处理程序和强制处理程序
            CancelButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(CancelButton_MouseLeftButtonDown),
                true
            );
            // The cancel button gets the same press and release pair, and its release handler is
            // the one that closes the window.
            CancelButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(CancelButton_MouseLeftButtonUp),
                true
            );

            // 设置内容
            MyContent.Text = content;
        }

        /// <summary>
        /// This overload wires the same handlers and also attaches the window to the given owner.
        /// </summary>
        public NoWarpTips(string content, Window owner) {
            // 初始化组件
            InitializeComponent();

            // 为 关闭按钮 添加事件处理程序和强制处理程序
            CloseButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(CloseButton_MouseLeftButtonDown),
                true
            );
            CloseButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(CloseButton_MouseLeftButtonUp),
                true
            );

            // 为 取消按钮 添加事件处理程序和强制处理程序
            CancelButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(CancelButton_MouseLeftButtonDown),
                true
            );
            CancelButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(CancelButton_MouseLeftButtonUp),
                true
            );

            // 设置内容和父级窗口
            MyContent.Text = content;
            // Owner is assigned before showing, so the notice stays in front of its owner and
            // minimizes with it.
            this.Owner = owner;
            // Centering on the owner relies on the Owner set just above.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// 按钮悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseEnter(object sender, MouseEventArgs e) {
            // FindResource throws if no resource with this key is reachable from the window or the
            // application.
            CloseImage.Source = (ImageSource)this.FindResource("close_hover");
        }

        /// <summary>
        /// 按钮非悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseLeave(object sender, MouseEventArgs e) {
            // The idle image is restored on leave even if the button was still held down.
            CloseImage.Source = (ImageSource)this.FindResource("close_normal");
        }

        /// <summary>
        /// 按下按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // This handler is registered in the constructor with handledEventsToo, so the pressed
            // image shows even if the button handles the press itself.
            CloseImage.Source = (ImageSource)this.FindResource("close_pressed");
        }

        /// <summary>
        /// 释放按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // The pointer is still over the button when it is released, so the hover image is
            // shown just before the window closes.
            CloseImage.Source = (ImageSource)this.FindResource("close_hover");

            // Only Close is called, with no DialogResult. This works whether the window was opened
            // with Show or ShowDialog.
            Close();
        }

        /// <summary>
        /// 按钮悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_MouseEnter(object sender, MouseEventArgs e) {
            // The hover fill for cancel is set here. A fresh brush is built on each event.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0954EA")
                    );
        }

        /// <summary>
        /// 按钮非悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_MouseLeave(object sender, MouseEventArgs e) {
            // This restores the idle fill when the pointer leaves, overriding any hover or pressed
            // shade.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0A59F7")
                    );
        }

        /// <summary>
        /// 按下按钮
        /// </summary>
        private void CancelButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // The pressed shade differs from the hover fill and lasts until the button is
            // released.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0950DF")
                    );
        }

        /// <summary>
        /// 释放按钮
        /// </summary>
        private void CancelButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Release restores the hover shade because the pointer is still over the button.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0954EA")
                    );

            // Cancel dismisses the window the same way as the close button. Neither handler
            // reports a choice back to the caller.
            Close();
        }

        /// <summary>
        /// Initialized fires before the window is shown for the first time.
        /// </summary>
        private void Window_Initialized(object sender, System.EventArgs e) {
            // The notice opens above all other windows.
            Topmost = true;
        }

        /// <summary>
        /// 加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Once loaded, the window stops being topmost, so it only jumps to the front on first
            // appearance.
            Topmost = false;
        }

        /// <summary>
        /// 检测鼠标左键是否按下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e) {
            // The left-button check is needed because DragMove throws InvalidOperationException
            // when the left button is not pressed.
            if (e.LeftButton == MouseButtonState.Pressed) {
                // DragMove lets the user reposition the window by dragging this border, and it
                // returns when the button is released.
                DragMove();
            }
        }
    }
}
