/*
 * Drives the running tray program from tests: each test opens a menu item or dialog, presses its
 * buttons by caption, and checks the message boxes, the registry and the settings file that
 * result. The App helpers find windows by title, wait for them, and run lambdas against a control,
 * returning their result. Every test reads App.Main or App.Tray first, so the program is up before
 * the menu is used. CloseTests stays apart because it ends the program that all the other tests
 * depend on.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using sollaVel.Utils;
using Xunit;

namespace sollaVel.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// Opens the tray menu at the screen origin, reads the text of its first item, and closes
        /// the menu again. The startup test uses that first item as the startup-registration status
        /// line.
        /// </summary>
        private static string StatusLine()
        {
            var tray = App.Tray;
            return App.On(tray, () =>
            {
                tray.Show(0, 0);
                string text = tray.Items[0].Text;
                tray.Close();
                return text;
            });
        }

        [Fact]
        public void StartupConfig_RegistersAndUnregistersTheRunValue()
        {
            // App.Main is read only for the effect of reading it; the hash is thrown away.
            App.Main.GetHashCode();
            // Starts from a known unregistered state; passing false means a missing value is not
            // treated as an error.
            App.Run.DeleteValue("sollaVel", false);
            Assert.Equal("Chưa đăng ký khởi động cùng Windows", StatusLine());

            App.Click("Cấu hình khởi động cùng Windows");
            App.Press("Cấu hình khởi động cùng Windows", "Đăng ký khởi động");
            Assert.Equal("Đã đăng ký khởi động cùng Windows thành công!", App.Dismiss("Thông báo"));
            // Registering stores the running executable's own path under the sollaVel name.
            Assert.Equal(Application.ExecutablePath, App.Run.GetValue("sollaVel"));
            Assert.Equal("Đã đăng ký khởi động cùng Windows", StatusLine());

            App.Press("Cấu hình khởi động cùng Windows", "Hủy đăng ký");
            Assert.Equal("Đã hủy đăng ký khởi động cùng Windows thành công!", App.Dismiss("Thông báo"));
            Assert.Null(App.Run.GetValue("sollaVel"));
            // The form is captured before Đóng is pressed, so that the wait below can tell when
            // this same window has gone.
            var form = App.Window("Cấu hình khởi động cùng Windows");
            App.Press("Cấu hình khởi động cùng Windows", "Đóng");
            // The lambda returns the form only once it is no longer in App.Forms(), so the wait
            // ends when the dialog has actually closed.
            App.WaitFor(() => App.Forms().Contains(form) ? null : form);
        }

        [Fact]
        public void Defender_WithoutTheScript_PointsToTheShortcut()
        {
            App.Main.GetHashCode();
            // The script is looked for beside the running exe, here the test host, which has none.
            Assert.False(File.Exists(Path.Combine(Application.StartupPath, "AddToDefenderExclusion.ps1")));

            App.Click("Thêm vào Windows Defender Exclusions");

            Assert.StartsWith("Không tìm thấy script PowerShell", App.Dismiss("Thiếu file"));
        }

        [Fact]
        public void CertificateDiagnostic_ScansReportsSignTestsAndCopies()
        {
            App.Main.GetHashCode();
            // The thumbprint taken from the test certificate is the key used to find that
            // certificate's row in the scan results.
            string thumbprint = Signer.Cert.Thumbprint;

            App.Click("Kiểm tra Certificate/Token");
            App.Press("Certificate Diagnostic Tool", "Scan Certificates");
            var form = App.Window("Certificate Diagnostic Tool");
            var grid = App.Find<DataGridView>(form, g => true);
            // The scan fills the grid after the button press, so the lookup is retried until a row
            // with this thumbprint appears.
            var row = App.WaitFor(() => App.On(grid, () => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["Thumbprint"].Value == thumbprint)));
            Assert.Equal("✓", App.On(grid, () => row.Cells["Status"].Value));
            Assert.Equal("Ready to use for signing", App.On(grid, () => row.Cells["Suggestion"].Value));
            string report = App.On(form, () => App.Find<TextBox>(form, t => true).Text);
            Assert.StartsWith("=== CERTIFICATE DIAGNOSTIC REPORT ===", report);
            Assert.Contains("Thumbprint: " + thumbprint, report);

            // Sign Test Selected acts on the current row, so the found row is made current first.
            App.On(grid, () => grid.CurrentCell = row.Cells[0]);
            App.Press("Certificate Diagnostic Tool", "Sign Test Selected");
            Assert.Equal("SUCCESS\r\n\r\nRSA signing test succeeded. Private key is accessible.", App.Dismiss("Sign Test"));

            App.Press("Certificate Diagnostic Tool", "Copy Report");
            Assert.Equal("Report copied to clipboard!", App.Dismiss("Success"));
            App.Press("Certificate Diagnostic Tool", "Exit");
        }

        [Fact]
        public void ClusterConfig_ItemHiddenWithoutCtrlShift_FormSavesTheClusters()
        {
            var main = App.Main;
            var tray = App.Tray;
            // Without Ctrl+Shift held, the cluster configuration item stays hidden in the menu, so
            // the form is opened directly below.
            Assert.False(App.On(tray, () =>
            {
                tray.Show(0, 0);
                bool visible = tray.Items.Cast<ToolStripItem>().Single(i => i.Text == "Cấu hình Clusters ký số").Visible;
                tray.Close();
                return visible;
            }));

            // The dialog is shown modally on the main form's thread through BeginInvoke, so this
            // test thread is free to find and drive it.
            main.BeginInvoke(new Action(() => new ClusterConfigForm().ShowDialog(main)));
            var form = App.Window("Cấu hình Clusters ký số");
            var grid = App.Find<DataGridView>(form, g => true);
            App.On(grid, () => grid.Rows.Add("c1", "http://127.0.0.1:8080/Services.svc"));
            App.Press("Cấu hình Clusters ký số", "Lưu");
            App.Dismiss("Thông báo");
            // Saving writes appsettings.json beside the program; the cluster named c1 is then
            // served as endpoint 1.
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json")));
            Assert.Equal("c1", (string)saved["Clusters"][0]["name"]);
            Assert.Equal("http://127.0.0.1:8080/Services.svc", ConfigurationHelper.GetServiceEndpoint(1));

            // The lambda returns 0 only so that App.On has a value to hand back.
            App.On(grid, () => { grid.Rows.RemoveAt(0); return 0; });
            App.Press("Cấu hình Clusters ký số", "Lưu");
            App.Dismiss("Thông báo");
            saved = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json")));
            Assert.Empty(saved["Clusters"]);
            // With the cluster list empty, endpoint 1 falls back to a fixed service address rather
            // than an empty string.
            Assert.Equal("http://ws.declaration-service.example/Services.svc", ConfigurationHelper.GetServiceEndpoint(1));
            App.Press("Cấu hình Clusters ký số", "Đóng");
        }
    }

    /// <summary>
    /// The named collection keeps this test out of TrayTests' collection, because closing the
    /// program would break any test still using it.
    /// </summary>
    [Collection("Z Close")]
    public class CloseTests
    {
        [Fact]
        public void CloseItem_EndsTheProgram()
        {
            App.Main.GetHashCode();

            App.Click("Đóng ứng dụng");

            // Join returns true only if the UI thread ends within 20 seconds, which shows that the
            // message loop actually stopped.
            Assert.True(App.UiThread.Join(TimeSpan.FromSeconds(20)));
            // Under Mono the icon's finalizer talks to the X server, which hangs the test host's
            // unloading once the program's own loop has ended.
            GC.SuppressFinalize(App.Field(App.Field(App.Main, "notifyIconManager"), "notifyIcon"));
        }
    }
}
