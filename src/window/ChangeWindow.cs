using DriverDownloader.Resources;

namespace DriverDownloader.window {
    /// <summary>
    /// Shown at start when the user agreed to an older agreement version. ShowDialog gives true
    /// only when the user confirms the changed agreement.
    /// </summary>
    public class ChangeWindow : UserAgreeWindow {
        public ChangeWindow()
            : base(Strings.ChangeNotification, Strings.ChangeNotificationBrief1 + " " + Strings.ChangeNotificationBrief2) {
        }
    }
}
