using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using DriverDownloader.Resources;

namespace DriverDownloader.window {
    /// <summary>
    /// The user agreement asked for at a first start: the Choice dialog with its own texts and a
    /// link to the agreement. ShowDialog gives true only when the user confirms.
    /// </summary>
    public class UserAgreeWindow : Choice {
        public UserAgreeWindow()
            : this(Strings.UserAgree,
                  string.Join(" ", Strings.WelcomeUseTool, Strings.ServiceNeed, Strings.DeviceAndNet, Strings.OnNetwork, Strings.Agree)) {
        }

        /// <summary>
        /// The link to the agreement file follows the text.
        /// </summary>
        protected UserAgreeWindow(string title, string content) : base(content) {
            MyTitle.Text = title;
            Hyperlink link = new Hyperlink(new Run(Strings.UserAgree));
            link.Click += AgreementLink_Click;
            MyContent.Inlines.Add(new Run(" "));
            MyContent.Inlines.Add(link);
        }

        /// <summary>
        /// Opens the agreement as AboutWindow does, or tells that the file is broken.
        /// </summary>
        private void AgreementLink_Click(object sender, RoutedEventArgs e) {
            if (!File.Exists(AppConfig.sgAgreementFilePath)) {
                new NoWarpTips(Strings.FileBroken).ShowDialog();
                return;
            }

            Process.Start(AppConfig.sgAgreementFilePath);
        }
    }
}
