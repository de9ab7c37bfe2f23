/*
 * Builds a borderless-style confirmation dialog that shows a caller-supplied message and reports
 * the user's answer through DialogResult. Both constructors wire the close, confirm and cancel
 * buttons the same way, and the second also attaches the dialog to an owner window. Each button's
 * enter, leave, press and release handlers swap its image or background, and the release handler
 * also ends the dialog. Confirm yields true, while close and cancel yield false. The window is
 * pinned on top only while it first appears, and it can be dragged by mouse-down on a border.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DriverDownloader.window {
    /// <summary>
    /// Choice.xaml 的交互逻辑
    /// </summary>
    public partial class Choice : Window {
        /// <summary>
        /// Use this overload when there is no owner window, so the dialog opens wherever the
        /// window's XAML settings place it.
        /// </summary>
        public Choice(string content) {
            // 初始化组件
            InitializeComponent();

            // 为 关闭按钮 添加事件处理程序和强制处理程序
            CloseButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(CloseButton_MouseLeftButtonDown),
                true
            );
            // Passing true as the last argument registers the handler for events that are already
            // marked handled. Without it, a button that handles mouse-down or mouse-up itself
            // would swallow the event, and neither the pressed image nor the close result would
            // ever run.
            CloseButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(CloseButton_MouseLeftButtonUp),
                true
            );

            // 为 确认按钮 添加事件处理程序和强制处理程序
            ConfirmButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(ConfirmButton_MouseLeftButtonDown),
                true
            );
            // For confirm, the release handler is the one that sets the true result; the press
            // handler only darkens the background.
            ConfirmButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(ConfirmButton_MouseLeftButtonUp),
                true
            );

            // 为 取消按钮 添加事件处理程序和强制处理程序
            CancelButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(CancelButton_MouseLeftButtonDown),
                true
            );
            // Cancel's release handler sets the false result and closes, the same way the close
            // button does.
            CancelButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(CancelButton_MouseLeftButtonUp),
                true
            );

            // 设置内容
            MyContent.Text = content;
        }

        /// <summary>
        /// This overload repeats the same handler wiring and then attaches the dialog to the given
        /// window.
        /// </summary>
        public Choice(string content, Window owner) {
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

            // 为 确认按钮 添加事件处理程序和强制处理程序
            ConfirmButton.AddHandler(
                MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(ConfirmButton_MouseLeftButtonDown),
                true
            );
            ConfirmButton.AddHandler(
                MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(ConfirmButton_MouseLeftButtonUp),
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
            // Setting Owner here, before the window is shown, keeps the dialog in front of its
            // owner and minimizes it along with the owner.
            this.Owner = owner;
            // CenterOwner positions the dialog using the Owner set on the previous line.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// 按钮悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseEnter(object sender, MouseEventArgs e) {
            // FindResource searches this window, its parents and the application resources, and
            // throws if no entry has this key.
            CloseImage.Source = (ImageSource)this.FindResource("close_hover");
        }

        /// <summary>
        /// 按钮非悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseLeave(object sender, MouseEventArgs e) {
            // Leaving the button restores the idle image even when the button was left while still
            // pressed.
            CloseImage.Source = (ImageSource)this.FindResource("close_normal");
        }

        /// <summary>
        /// 按下按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Only left-button presses reach this handler, so other mouse buttons do not show the
            // pressed image.
            CloseImage.Source = (ImageSource)this.FindResource("close_pressed");
        }

        /// <summary>
        /// 释放按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // The pointer is still over the button on release, so the hover image is restored
            // rather than the normal one.
            CloseImage.Source = (ImageSource)this.FindResource("close_hover");

            // The caller reads this value as the return of ShowDialog. Assigning DialogResult is
            // only allowed on a window opened with ShowDialog; otherwise it throws
            // InvalidOperationException.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 按钮悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConfirmButton_MouseEnter(object sender, MouseEventArgs e) {
            // The hover fill is set here. A new brush is created on every event, so the fill does
            // not depend on the brush the XAML assigned.
            ConfirmButtonBorder.Background =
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
        private void ConfirmButton_MouseLeave(object sender, MouseEventArgs e) {
            // This restores the idle fill. Any hover or pressed shade is replaced once the pointer
            // leaves.
            ConfirmButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0A59F7")
                    );
        }

        /// <summary>
        /// 按下按钮
        /// </summary>
        private void ConfirmButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Pressing sets a shade distinct from the hover fill, which gives visible feedback
            // until release.
            ConfirmButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0950DF")
                    );
        }

        /// <summary>
        /// 释放按钮
        /// </summary>
        private void ConfirmButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Release goes back to the hover shade, because the pointer is still over the button.
            ConfirmButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FF0954EA")
                    );

            // Close is not called here. For a window opened with ShowDialog, assigning
            // DialogResult closes the window by itself and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// 按钮悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_MouseEnter(object sender, MouseEventArgs e) {
            // Cancel uses the same hover, leave, press and release color sequence as confirm, but
            // on its own border and with its own shades.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FFE6E6E6")
                    );
        }

        /// <summary>
        /// 按钮非悬停
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_MouseLeave(object sender, MouseEventArgs e) {
            // This is the idle fill that cancel returns to when the pointer leaves.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FFF2F2F2")
                    );
        }

        /// <summary>
        /// 按下按钮
        /// </summary>
        private void CancelButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // This is the pressed shade, which is held until the mouse-up handler runs.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FFDADADA")
                    );
        }

        /// <summary>
        /// 释放按钮
        /// </summary>
        private void CancelButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Release returns to the hover shade before the dialog is dismissed.
            CancelButtonBorder.Background =
                new SolidColorBrush(
                    (Color)
                        ColorConverter.ConvertFromString("#FFE6E6E6")
                    );

            // ShowDialog will return false, the same answer the close button gives.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Initialized runs before the window is first shown.
        /// </summary>
        private void Window_Initialized(object sender, System.EventArgs e) {
            // Making the window topmost at creation makes it appear above all other windows when
            // it opens.
            Topmost = true;
        }

        /// <summary>
        /// 加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Clearing Topmost once loaded means the dialog is only forced to the front during its
            // first appearance, after which other windows can cover it again.
            Topmost = false;
        }

        /// <summary>
        /// 检测鼠标左键是否按下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e) {
            // DragMove throws InvalidOperationException unless the left button is down, so presses
            // of the right or middle button that raise MouseDown are filtered out here.
            if (e.LeftButton == MouseButtonState.Pressed) {
                // DragMove blocks until the button is released while the user drags the whole
                // window by this border.
                DragMove();
            }
        }
    }
}
