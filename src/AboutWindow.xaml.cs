/*
 * Shows a single, reused About window: a borderless, draggable dialog that displays the assembly
 * version and offers three controls. The mouse handlers on the close image, the agreement link and
 * the stop button only swap images, brushes or underline to mimic hover and press states. The
 * click handlers do the work: close hides the window, the link opens the agreement file, and stop
 * records refusal through App and then ends the process. Closing is turned into hiding, so the one
 * instance held by the static field can be shown again any number of times.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DriverDownloader
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// The static initializer builds this window on first use of the class, so that first use
        /// must happen on the UI thread after the WPF application exists; every caller of
        /// GetInstance shares this one window.
        /// </summary>
        static AboutWindow aboutWindow = new AboutWindow();

        public static AboutWindow GetInstance()
        {
            return aboutWindow;
        }

        /// <summary>
        /// Private, so GetInstance is the only way to reach the window.
        /// </summary>
        private AboutWindow()
        {
            InitializeComponent();

            // Passing true for handledEventsToo makes these handlers run even when the control has
            // already marked the mouse button event handled, as a button does for its own click
            // logic; without it the pressed images and colours would never appear.
            CloseButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(CloseButton_MouseLeftButtonDown), true);
            CloseButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(CloseButton_MouseLeftButtonUp), true);

            AgreeTextButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(AgreeTextButton_MouseLeftButtonDown), true);
            AgreeTextButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(AgreeTextButton_MouseLeftButtonUp), true);

            StopButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(StopButton_MouseLeftButtonDown), true);
            StopButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(StopButton_MouseLeftButtonUp), true);

            InitVersion();
        }

        private void InitVersion()
        {
            Version.Text = DriverDownloader.Resources.Strings.Version + " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons on the
            // border are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        #region close

        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            CloseImage.Source = (ImageSource)FindResource("close_hover");
        }

        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            CloseImage.Source = (ImageSource)FindResource("close_normal");
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseImage.Source = (ImageSource)FindResource("close_pressed");
        }

        private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The normal image is restored first so the hidden window does not show the pressed
            // state when it is next shown.
            CloseImage.Source = (ImageSource)FindResource("close_normal");
            Hide();
        }

        #endregion

        #region Agree

        private void AgreeTextButton_MouseEnter(object sender, MouseEventArgs e)
        {
            AgreeText.TextDecorations = TextDecorations.Underline;
        }

        private void AgreeTextButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving also resets the colour, so a press that ends outside the link does not keep
            // the pressed colour.
            AgreeText.TextDecorations = null;
            AgreeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A59F7"));
        }

        private void AgreeTextButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AgreeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0950DF"));
        }

        private void AgreeTextButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AgreeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF073EAD"));
        }

        private void AgreeTextButton_Click(object sender, RoutedEventArgs e)
        {
            // A missing agreement file gets a modal message instead of a launch attempt.
            if (!File.Exists(AppConfig.sgAgreementFilePath))
            {
                new window.NoWarpTips(DriverDownloader.Resources.Strings.FileBroken).ShowDialog();
                return;
            }

            Process.Start(AppConfig.sgAgreementFilePath);
        }

        #endregion

        #region Stop

        private void StopButton_MouseEnter(object sender, MouseEventArgs e)
        {
            StopButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE6E6E6"));
        }

        private void StopButton_MouseLeave(object sender, MouseEventArgs e)
        {
            StopButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF2F2F2"));
        }

        private void StopButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StopButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFDADADA"));
        }

        private void StopButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE6E6E6"));
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // The refusal is recorded before Environment.Exit, because that call ends the process
            // and no code after it runs.
            App.SetNotAgree(this);
            Environment.Exit(0);
        }

        #endregion

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the instance usable, since a closed WPF window cannot be
            // shown again and the static field would then hold a dead window.
            e.Cancel = true;
            Hide();
        }
    }
}
