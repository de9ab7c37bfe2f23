/*
 * Shows a caller-supplied message over an owner window and reports the user's choice through
 * DialogResult: true from the confirm button, false from the cancel or close buttons. Each of the
 * three buttons gives visual feedback on hover, press and release, either by swapping a resource
 * image or by replacing its border background with a newly built solid brush. The window sets
 * itself topmost while it is created, clears that once it has loaded, and can be dragged by a
 * border.
 */
using System;
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DriverDownloader.window
{
    public partial class ReplaceTips : System.Windows.Window
    {
        #region Constructor
        /// <summary>
        /// The content string is written into the message text block as-is, and owner becomes the
        /// WPF owner, so the popup stays above that window and minimises with it.
        /// </summary>
        public ReplaceTips(string content, System.Windows.Window owner)
        {
            // This must run first, because the named elements used below are only assigned by
            // InitializeComponent.
            this.InitializeComponent();

            // Add mouse event handlers
            this.CloseButton.AddHandler(System.Windows.Controls.Button.MouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(this.CloseButton_MouseLeftButtonDown), true);
            this.CloseButton.AddHandler(System.Windows.Controls.Button.MouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(this.CloseButton_MouseLeftButtonUp), true);
            this.ConfirmButton.AddHandler(System.Windows.Controls.Button.MouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(this.ConfirmButton_MouseLeftButtonDown), true);
            this.ConfirmButton.AddHandler(System.Windows.Controls.Button.MouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(this.ConfirmButton_MouseLeftButtonUp), true);
            this.CancelButton.AddHandler(System.Windows.Controls.Button.MouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(this.CancelButton_MouseLeftButtonDown), true);
            this.CancelButton.AddHandler(System.Windows.Controls.Button.MouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler(this.CancelButton_MouseLeftButtonUp), true);

            this.MyContent.Text = content;
            this.Owner = owner;
        }
        #endregion

        #region Event Handlers
        private void CloseButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // FindResource throws if the key is found neither in this window's resources nor
            // higher up, so the close_hover, close_normal and close_pressed keys must all exist.
            this.CloseImage.Source = (System.Windows.Media.ImageSource)this.FindResource("close_hover");
        }

        private void CloseButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.CloseImage.Source = (System.Windows.Media.ImageSource)this.FindResource("close_normal");
        }

        private void CloseButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.CloseImage.Source = (System.Windows.Media.ImageSource)this.FindResource("close_pressed");
        }

        /// <summary>
        /// Release restores the hover image, since the pointer is still over the button, then
        /// reports false and closes, matching the cancel button's result.
        /// </summary>
        private void CloseButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.CloseImage.Source = (System.Windows.Media.ImageSource)this.FindResource("close_hover");
            this.DialogResult = false;
            this.Close();
        }

        private void ConfirmButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Each state change builds a fresh brush from a hex ARGB string; this hover shade is
            // also reapplied after release in ConfirmButton_MouseLeftButtonUp.
            this.ConfirmButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0954EA"));
        }

        private void ConfirmButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.ConfirmButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0A59F7"));
        }

        private void ConfirmButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ConfirmButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0950DF"));
        }

        private void ConfirmButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.ConfirmButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0954EA"));
            // Unlike the other two release handlers, this one does not call Close; it relies on
            // setting DialogResult, which ends a window opened with ShowDialog.
            this.DialogResult = true;
        }

        private void CancelButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.CancelButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE6E6E6"));
        }

        private void CancelButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.CancelButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF2F2F2"));
        }

        private void CancelButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.CancelButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFDADADA"));
        }

        private void CancelButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Going back to the hover shade rather than the normal one assumes the pointer is
            // still over the button when it is released.
            this.CancelButtonBorder.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE6E6E6"));
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Topmost is set during creation so the popup first appears in front of other windows.
            this.Topmost = true;
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Cleared once loaded so the popup does not keep floating above unrelated windows
            // while staying above its owner.
            this.Topmost = false;
        }

        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons on the
            // border are ignored here.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        #endregion
    }
}
