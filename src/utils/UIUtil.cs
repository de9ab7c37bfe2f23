using System;
using System.Windows;
using DriverDownloader.window;

namespace DriverDownloader.utils
{
    /// <summary>
    /// Modal tips and choices. Worker threads call these too, so each dialog runs on the
    /// application's UI thread and the caller waits until it is closed.
    /// </summary>
    public static class UIUtil
    {
        public static void ShowNoWarpTipsFormCenterScreen(string content)
        {
            InvokeOnUI(() => new NoWarpTips(content).ShowDialog());
        }

        public static void ShowNoWarpTipsFromOwnerCenter(string content, Window owner)
        {
            InvokeOnUI(() => new NoWarpTips(content, owner).ShowDialog());
        }

        /// <summary>
        /// The same tip as ShowNoWarpTipsFromOwnerCenter, with its text wrapping.
        /// </summary>
        public static void ShowWarpTipsFromOwnerCenter(string content, Window owner)
        {
            InvokeOnUI(() =>
            {
                NoWarpTips tips = new NoWarpTips(content, owner);
                tips.MyContent.TextWrapping = TextWrapping.Wrap;
                tips.ShowDialog();
            });
        }

        /// <summary>
        /// True only when the user confirms; cancel and close give false.
        /// </summary>
        public static bool ShowChoiceFromOwnerCenter(string content, Window owner)
        {
            bool confirmed = false;
            InvokeOnUI(() => confirmed = new Choice(content, owner).ShowDialog() == true);
            return confirmed;
        }

        private static void InvokeOnUI(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }
    }
}
