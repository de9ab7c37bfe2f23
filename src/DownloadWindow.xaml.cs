/*
 * Shows a download's progress in a custom-chromed WPF window. A download worker writes progress
 * into the shared gDriverTip through InitTip, ResetTip and RefreshTip. StartRefreshView starts a
 * background thread that polls snapshots of that tip every 500 ms, derives speed, remaining time
 * and percent, and pushes the text to the UI through the Dispatcher. gTaskStatus is shared between
 * threads: it is Running while the poller loops, the poller sets it to Idle when it exits, and
 * CloseView waits for Idle before closing. A user close is cancelled unless the status is Idle,
 * and may ask to stop the download instead.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DriverDownloader.window;
using DriverDownloader.Resources;
using DriverDownloader.utils;

namespace DriverDownloader
{
    public partial class DownloadWindow : Window
    {
        /// <summary>
        /// Shared progress object, written by the download side through InitTip, ResetTip and
        /// RefreshTip and read by the polling thread and its UI callbacks; it stays null until
        /// StartRefreshView accepts a tip, and the three tip methods ignore calls until then.
        /// </summary>
        private DriverTip gDriverTip;
        
        // 任务执行的状态码
        private ETaskStatus gTaskStatus = ETaskStatus.Initializing;

        public DownloadWindow(Window owner)
        {
            this.InitializeComponent();

            // Passing true registers the handler for events already marked handled, so these
            // pressed and released visuals still run when the element has handled the left-button
            // events itself.
            this.MenuButton.AddHandler(UIElement.MouseLeftButtonDownEvent, (MouseButtonEventHandler)((s, e) => this.MenuButton_MouseLeftButtonDown(s, e)), true);
            this.MenuButton.AddHandler(UIElement.MouseLeftButtonUpEvent, (MouseButtonEventHandler)((s, e) => this.MenuButton_MouseLeftButtonUp(s, e)), true);

            this.HelpButton.AddHandler(UIElement.MouseLeftButtonDownEvent, (MouseButtonEventHandler)((s, e) => this.HelpButton_MouseLeftButtonDown(s, e)), true);
            this.HelpButton.AddHandler(UIElement.MouseLeftButtonUpEvent, (MouseButtonEventHandler)((s, e) => this.HelpButton_MouseLeftButtonUp(s, e)), true);

            this.AboutButton.AddHandler(UIElement.MouseLeftButtonDownEvent, (MouseButtonEventHandler)((s, e) => this.AboutButton_MouseLeftButtonDown(s, e)), true);
            this.AboutButton.AddHandler(UIElement.MouseLeftButtonUpEvent, (MouseButtonEventHandler)((s, e) => this.AboutButton_MouseLeftButtonUp(s, e)), true);

            this.MinButton.AddHandler(UIElement.MouseLeftButtonDownEvent, (MouseButtonEventHandler)((s, e) => this.MinButton_MouseLeftButtonDown(s, e)), true);
            this.MinButton.AddHandler(UIElement.MouseLeftButtonUpEvent, (MouseButtonEventHandler)((s, e) => this.MinButton_MouseLeftButtonUp(s, e)), true);

            this.CloseButton.AddHandler(UIElement.MouseLeftButtonDownEvent, (MouseButtonEventHandler)((s, e) => this.CloseButton_MouseLeftButtonDown(s, e)), true);
            this.CloseButton.AddHandler(UIElement.MouseLeftButtonUpEvent,   (MouseButtonEventHandler)((s, e) => this.CloseButton_MouseLeftButtonUp(s, e)), true);
        
            // Owner must be set before the window is shown for CenterOwner to place it over the
            // owner.
            this.Owner = owner;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void WindowForDownload_Closing(object sender, CancelEventArgs e)
        {
            bool bQuit = false;

            // Closing is cancelled by default; only the Idle status lets it go through, and any
            // other status, Stoping included, keeps the window open.
            e.Cancel = true;

            switch (this.gTaskStatus)
            {
                case ETaskStatus.Idle:
                    e.Cancel = false;
                    break;

                case ETaskStatus.Initializing:
                    // A confirmed choice does not close the window here; it only leads to
                    // TaskDownload.Stop below, and the window stays open because Cancel is still
                    // true.
                    if (UIUtil.ShowChoiceFromOwnerCenter(Strings.Initializing, this))
                    {
                        bQuit = true;
                    }
                    break;

                case ETaskStatus.Running:
                    if (UIUtil.ShowChoiceFromOwnerCenter(Strings.QuitDownloading, this))
                    {
                        bQuit = true;
                    }
                    break;
            }
            
            if (bQuit)
            {
                TaskDownload.Stop();
            }
        }

        /// <summary>
        /// Runs the creation and Show on the application's UI thread, so a worker thread can call
        /// this; Invoke is synchronous, so view is assigned before it is returned.
        /// </summary>
        public static DownloadWindow ShowInstance(Window owner)
        {
            DownloadWindow view = null;
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                view = new DownloadWindow(owner);
                view.Show();
            }));
            return view;
        }

        /// <summary>
        /// Blocks its caller with Thread.Sleep until the status is Idle, so it is meant for a
        /// non-UI thread; on the UI thread it would stall the window while it waits.
        /// </summary>
        public void CloseView()
        {
            switch (this.gTaskStatus)
            {
                case ETaskStatus.Initializing:
                    // Nothing is polling yet, so the status can go straight to Idle and the wait
                    // below ends at once.
                    this.gTaskStatus = ETaskStatus.Idle;
                    break;

                case ETaskStatus.Running:
                    // Stoping makes the RefreshView loop condition false; the polling thread then
                    // sets Idle itself, which releases the wait below.
                    this.gTaskStatus = ETaskStatus.Stoping;
                    break;
            }

            while (this.gTaskStatus != ETaskStatus.Idle)
            {
                Thread.Sleep(100);
            }

            // Close must run on the UI thread; because the status is Idle by now, the Closing
            // handler lets it through without a prompt.
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                this.Close();
            }));
        }

        /// <summary>
        /// Returns without doing anything for a null tip, or when TaskDownload.StopDownload reports
        /// true, so no polling thread starts in those cases.
        /// </summary>
        public void StartRefreshView(DriverTip tip)
        {
            if (tip == null)
            {
                return;
            }

            if (TaskDownload.StopDownload())
            {
                return;
            }

            gDriverTip = tip;

            this.Dispatcher.Invoke(new System.Action(() =>
            {
                // 初始化进度为0
                long ratio = 0;
                // A negative total with a nonzero saved size shows 100%; otherwise a positive
                // total gives saved times 100 over total, e.g. 300 of 1200 gives 25, and a total
                // of zero leaves 0.
                if (gDriverTip.gCurSaveSize != 0 && gDriverTip.gCurTotalSize < 0)
                {
                    ratio = 100;
                }
                else
                {
                    if (gDriverTip.gCurTotalSize > 0)
                    {
                        ratio = (long)(gDriverTip.gCurSaveSize * 100 / gDriverTip.gCurTotalSize);
                    }
                }
                this.tbPercent.Text = Strings.AlreadyDoneProgress + " " + ratio + "%";

            }));

            // Set before the thread starts, so that a CloseView right after this always ends the loop.
            this.gTaskStatus = ETaskStatus.Running;
            // A background thread does not keep the process alive once the foreground threads end.
            new Thread(new ThreadStart(RefreshView)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Polls every 500 ms while the status is Running, comparing each snapshot with the
        /// previous one; StopDownload is checked before and after the sleep and again before the UI
        /// update, so a stop request skips any pending refresh.
        /// </summary>
        private void RefreshView()
        {
            DriverTip lastTip = gDriverTip.Copy();

            while (this.gTaskStatus == ETaskStatus.Running)
            {
                if (TaskDownload.StopDownload())
                {
                    break;
                }

                Thread.Sleep(500);

                if (TaskDownload.StopDownload())
                {
                    break;
                }

                DriverTip curTip = gDriverTip.Copy();

                double deltaSecond = curTip.gLastRefreshTime.Subtract(lastTip.gLastRefreshTime).TotalSeconds;

                // A negative time gap skips this tick without replacing lastTip, so the next tick
                // compares against the same older snapshot.
                if (deltaSecond < 0)
                {
                    continue;
                }

                double speedBS = 0;
                bool bIsBuffer = false;
                // Speed is only measured while the previous snapshot's current file is incomplete;
                // when saved equals total the tick counts as buffering, speed stays 0 and no time
                // text is shown.
                if (lastTip.gCurSaveSize != lastTip.gCurTotalSize)
                {
                    bIsBuffer = false;
                    if (deltaSecond > 0)
                    {
                        if (lastTip.gTotalRemainSize > curTip.gTotalRemainSize)
                        {
                            // Speed is the drop in total remaining bytes over elapsed seconds,
                            // e.g. 10,000,000 to 9,000,000 in 0.5 s gives 2,000,000 B/s; a
                            // remaining size that did not drop leaves speed at 0.
                            speedBS = (lastTip.gTotalRemainSize - curTip.gTotalRemainSize) / deltaSecond;
                        }
                    }
                }
                else
                {
                    bIsBuffer = true;
                }

                // Zero speed maps to -1, which GetTipTime shows as more than a day; otherwise
                // 9,000,000 remaining at 2,000,000 B/s gives 4.5 s.
                double timeRemainSecond = (speedBS == 0) ? -1 : (curTip.gTotalRemainSize / speedBS);

                // 计算进度值
                string tipSpeed = this.GetTipSize(speedBS) + "/s";
                string tipTime = string.Empty;

                if (!bIsBuffer)
                {
                    tipTime = tipSpeed + ", " + Strings.ExpectedToTake + this.GetTipTime(timeRemainSecond);
                }
                
                double ratioMaxTip = curTip.gTotalSize;
                double ratioTip = curTip.gTotalSize - curTip.gTotalRemainSize;
                long ratio = 0;
                // Percent is done bytes over total bytes in integer arithmetic and truncates, e.g.
                // 15,000,000 done of 20,000,000 gives 75; a total that is not above zero leaves
                // 0%.
                if ((long)ratioMaxTip > 0)
                {
                    ratio = (long)ratioTip * 100 / (long)ratioMaxTip;
                }

                string percentString = Strings.AlreadyDoneProgress + " " + ratio + "%";

                // An index of 0 shows no counter; otherwise it reads like "2/5".
                string countTip = (curTip.gCurIdx == 0 ? "" : string.Format("{0}/{1}", curTip.gCurIdx, curTip.gTotalCount));

                lastTip = curTip;

                if (TaskDownload.StopDownload())
                {
                    break;
                }

                // These UI updates read gDriverTip.gCurTip directly rather than the snapshot, so
                // the label text can be newer than the numbers computed above.
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    // 刷新进度
                    if(this.pbDownload.Maximum != ratioMaxTip)
                    {
                        this.pbDownload.Maximum = ratioMaxTip;
                    }
                    this.pbDownload.Value = ratioTip;
                    
                    // Once the current tip contains the finish text, only that text stays and the
                    // percent and time lines are cleared.
                    if (gDriverTip.gCurTip.Contains(Strings.FinishDownloading))
                    {
                        this.tbCurrent.Text = gDriverTip.gCurTip;
                        this.tbPercent.Text = string.Empty;
                        this.tbTime.Text = string.Empty;
                    }
                    else
                    {
                        this.tbCurrent.Text = gDriverTip.gCurTip + "    " + Strings.CurrentlyDownload + " " + countTip;
                        this.tbPercent.Text = percentString;
                        this.tbTime.Text = tipTime;
                    }
                }));
            }

            // Reached on every exit, whether the status changed or StopDownload broke the loop;
            // this is what releases the wait in CloseView.
            this.gTaskStatus = ETaskStatus.Idle;
        }

        /// <summary>
        /// Divides by 1024 step by step and stops at the first unit where the value is at least 1,
        /// e.g. 1536 bytes gives 1.5 in the KB branch; MB and GB values go through ToStringEx(2),
        /// bytes and KB through ToStringEx().
        /// </summary>
        private string GetTipSize(double size)
        {
            double KB = size / 1024;
            if (KB < 1)
            {
                return size.ToStringEx() + " " + Strings.Byte;
            }

            double MB = KB / 1024;
            if (MB < 1)
            {
                return KB.ToStringEx() + " " + Strings.KiloByte;
            }

            double GB = MB / 1024;
            if (GB < 1)
            {
                return MB.ToStringEx(2) + " " + Strings.MegaByte;
            }

            return GB.ToStringEx(2) + " " + Strings.GigaByte;
        }

        /// <summary>
        /// Negative input (unknown speed) and anything of a day or more both give the over-a-day
        /// text; e.g. 4000 s gives hour 1.11 and goes to the hour branch with minute % 60 of 6.67
        /// and time % 60 of 40.
        /// </summary>
        private string GetTipTime(double time)
        {
            if (time < 0)
            {
                return Strings.GreaterThanOneDay;
            }

            double minute = time / 60;
            if (minute < 1)
            {
                return time.ToStringEx() + Strings.Second;
            }

            double hour = minute / 60;
            if (hour < 1)
            {
                return minute.ToStringEx() + Strings.Minute + (time % 60).ToStringEx() + Strings.Second;
            }

            double day = hour / 24;
            if (day < 1)
            {
                return hour.ToStringEx() + Strings.Hour + (minute % 60).ToStringEx() + Strings.Minute + (time % 60).ToStringEx() + Strings.Second;
            }

            return Strings.GreaterThanOneDay;
        }
        
        /// <summary>
        /// Forwards to the shared tip when one is set, then blocks the calling thread for 500 ms,
        /// one polling period.
        /// </summary>
        public void InitTip(int curIdx, double curTotalSize, string curTip)
        {
            gDriverTip?.InitCurrent(curIdx, curTotalSize, curTip);

            Thread.Sleep(500);
        }

        public void ResetTip(string curTip)
        {
            // Blocks the calling thread for 10 seconds after forwarding the reset.
            gDriverTip?.ResetCurrent(curTip);

            Thread.Sleep(10000);
        }

        public void RefreshTip(double readSize)
        {
            gDriverTip?.Refresh(readSize);
        }

        /// <summary>
        /// Any click hides the popup menu; DragMove is only called while the left button is down,
        /// because it needs a pressed left button.
        /// </summary>
        private void MainWindows_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Menu.Visibility = Visibility.Hidden;
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
        
        private void MenuButton_MouseEnter(object sender, MouseEventArgs e)
        {
            this.MenuButtonImage.Source = (ImageSource)this.FindResource("menu_hover");
        }

        private void MenuButton_MouseLeave(object sender, MouseEventArgs e)
        {
            this.MenuButtonImage.Source = (ImageSource)this.FindResource("menu_normal");
        }

        private void MenuButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.MenuButtonImage.Source = (ImageSource)this.FindResource("menu_pressed");
        }

        /// <summary>
        /// Releasing the menu button toggles the popup menu between hidden and visible.
        /// </summary>
        private void MenuButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.MenuButtonImage.Source = (ImageSource)this.FindResource("menu_hover");
            if (this.Menu.Visibility == Visibility.Hidden)
            {
                this.Menu.Visibility = Visibility.Visible;
            }
            else
            {
                this.Menu.Visibility = Visibility.Hidden;
            }
        }

        private void HelpButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // The Help and About borders use three backgrounds: hover here, transparent on leave,
            // and a third one while pressed.
            this.HelpButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0C000000"));
        }

        private void HelpButton_MouseLeave(object sender, MouseEventArgs e)
        {
            this.HelpButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00000000"));
        }

        private void HelpButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.HelpButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#19000000"));
        }

        private void HelpButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Menu.Visibility = Visibility.Hidden;
            this.HelpButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0C000000"));
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0C000000"));

            // A missing instructions file shows a tip dialog instead of handing the path to
            // Process.Start.
            if (File.Exists(AppConfig.sgInstructionsFilePath) == false)
            {
                NoWarpTips noWarpTips = new NoWarpTips(Strings.FileBroken);
                noWarpTips.ShowDialog();
                return;
            }
            Process.Start(AppConfig.sgInstructionsFilePath);
        }

        private void AboutButton_MouseEnter(object sender, MouseEventArgs e)
        {
            this.AboutButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0C000000"));
        }

        private void AboutButton_MouseLeave(object sender, MouseEventArgs e)
        {
            this.AboutButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00000000"));
        }

        private void AboutButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.AboutButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#19000000"));
        }

        private void AboutButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Menu.Visibility = Visibility.Hidden;
            this.AboutButtonBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0C000000"));

            // AboutWindow.GetInstance supplies the window, and Activate brings it to the front
            // after Show.
            AboutWindow instance = AboutWindow.GetInstance();
            instance.Show();
            instance.Activate();
        }

        private void MinButton_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Min.Source = (ImageSource)this.FindResource("min_hover");
        }

        private void MinButton_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Min.Source = (ImageSource)this.FindResource("min_normal");
        }

        private void MinButton_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Min.Source = (ImageSource)this.FindResource("min_normal");
        }

        private void MinButton_GotFocus(object sender, RoutedEventArgs e)
        {
            this.Min.Source = (ImageSource)this.FindResource("min_focus");
        }

        /// <summary>
        /// Pressing a title-bar button also hides the popup menu, as clicks elsewhere on the window
        /// do.
        /// </summary>
        private void MinButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Menu.Visibility = Visibility.Hidden;
            this.Min.Source = (ImageSource)this.FindResource("min_pressed");
        }

        private void MinButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Min.Source = (ImageSource)this.FindResource("min_normal");
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_GotFocus(object sender, RoutedEventArgs e)
        {
            this.CloseImage.Source = (ImageSource)this.FindResource("close_focus");
        }

        private void CloseButton_LostFocus(object sender, RoutedEventArgs e)
        {
            this.CloseImage.Source = (ImageSource)this.FindResource("close_normal");
        }

        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            this.CloseImage.Source = (ImageSource)this.FindResource("close_hover");
        }

        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            this.CloseImage.Source = (ImageSource)this.FindResource("close_normal");
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Menu.Visibility = Visibility.Hidden;
            this.CloseImage.Source = (ImageSource)this.FindResource("close_pressed");
        }

        private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.CloseImage.Source = (ImageSource)this.FindResource("close_hover");
            // Goes through WindowForDownload_Closing, which cancels the close unless the status is
            // Idle.
            this.Close();
        }

        private void WindowForDownload_Initialized(object sender, EventArgs e)
        {
            // The window is topmost only between initialization and Loaded, which clears it again,
            // so it is an ordinary window afterwards.
            this.Topmost = true;
        }

        private void WindowForDownload_Loaded(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
        }

        /// <summary>
        /// Same as MainWindows_MouseDown: hides the menu and drags the window only on a left press.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Menu.Visibility = Visibility.Hidden;
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
