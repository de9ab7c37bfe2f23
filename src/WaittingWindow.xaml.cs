using DriverDownloader.Resources;
using DriverDownloader.utils;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DriverDownloader
{
    /// <summary>
    /// Shown while the start-up work that needs the network runs: the service address, the sale
    /// region, and the driver configuration's update and load. It opens MainWindow when all of
    /// them succeed, and otherwise shows the failing step's tip and shuts the application down.
    /// </summary>
    public partial class WaittingWindow : Window
    {
        public WaittingWindow()
        {
            InitializeComponent();

            // GifImage reads Duration and RepeatCount when Path changes, so they are set first. A
            // RepeatCount of 0 repeats the frames forever.
            Loading.Duration = new Duration(TimeSpan.FromSeconds(1));
            Loading.RepeatCount = 0;
            Loading.Path = AppConfig.sgBaseDirPath + "\\Resources\\loading";
            Loading.IsPlay = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            new Thread(Prepare) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a background thread, so the window keeps drawing while the steps wait.
        /// </summary>
        private void Prepare()
        {
            string tip = RunSteps();
            if (tip != null)
            {
                LogUtil.Error("failed to start: " + tip);
                UIUtil.ShowNoWarpTipsFormCenterScreen(tip);
                Dispatcher.Invoke(() => Application.Current.Shutdown());
                return;
            }

            Dispatcher.Invoke(() =>
            {
                new MainWindow().Show();
                Close();
            });
        }

        /// <summary>
        /// Gives the tip of the first step that fails, or null when all succeed.
        /// </summary>
        private string RunSteps()
        {
            if (!GrsUtil.GetGrsConfig())
            {
                return Strings.GetGrsConfigFailed;
            }

            string countryCode = CountryCodeUtil.gCountryCode;
            if (countryCode.IsNullOrEmptyEx())
            {
                return Strings.CountryCodeNotDetect;
            }
            if (!CountryCodeUtil.gCountrySet.Contains(countryCode))
            {
                return Strings.NotSupportCurrentCountry;
            }

            ShowStatus(Strings.CheckingUpdates);
            if (!AppConfig.sgCFG.Update(out string tip))
            {
                return tip;
            }
            if (!tip.IsNullOrEmptyEx())
            {
                ShowStatus(tip);
            }

            ShowStatus(Strings.LoadingDriverInfo);
            if (!AppConfig.sgCFG.Load())
            {
                return Strings.LoadConfigurationFail;
            }
            return null;
        }

        private void ShowStatus(string status)
        {
            Dispatcher.Invoke(() => Status.Text = status);
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
