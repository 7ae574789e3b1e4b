/*
 * Runs the program's tray presence. The constructor puts an icon in the notification area, shows a
 * short balloon and builds a right-click menu whose items open modal dialogs owned by the given
 * form, launch an elevated PowerShell script, or exit. Each time the menu opens, the first item is
 * refreshed from WebSocket.IsStartupRegistered and the cluster item is shown only while Ctrl and
 * Shift are both held. On every refresh the status item's previous image is disposed and replaced.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace sollaVel.Utils
{
    public class NotifyIconManager
    {
        /// <summary>
        /// Disposed only by the close item; nothing else in this class releases it.
        /// </summary>
        private NotifyIcon notifyIcon;
        private ContextMenuStrip notifyIconContextMenu;
        /// <summary>
        /// Held in a field rather than a local because UpdateStartupStatusMenu rewrites its text,
        /// colour and image on every menu opening.
        /// </summary>
        private ToolStripMenuItem startupStatusItem;
        /// <summary>
        /// Owner passed to each ShowDialog call here, so the dialogs are modal to it; this class
        /// never shows or changes it.
        /// </summary>
        private Form mainForm;

        public NotifyIconManager(Form form)
        {
            this.mainForm = form;
            this.notifyIcon = new NotifyIcon();
            // Loaded from the application base directory, not the working directory; if the file
            // is missing or unreadable the Icon constructor throws and, with no catch here,
            // construction fails.
            notifyIcon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"chrome_token_sign.ico"));
            this.notifyIcon.Text = "Công cụ ký số";
            this.notifyIcon.Visible = true;
            // Shown before the menu exists; the first argument is the timeout in milliseconds.
            this.notifyIcon.ShowBalloonTip(1000, "Công cụ ký số", "Đã chạy", ToolTipIcon.None);
            InitializeNotifyIconMenu();
        }

        private void InitializeNotifyIconMenu()
        {
            notifyIconContextMenu = new ContextMenuStrip();

            // Startup status item
            startupStatusItem = new ToolStripMenuItem();
            // Its text stays empty until the first Opening event fills it in; clicking it only
            // closes the menu.
            startupStatusItem.Enabled = true;
            startupStatusItem.Click += (s, e) =>
            {
                // Do nothing if clicking the status, it's just for information
            };

            // Startup configuration item
            var startupConfigItem = new ToolStripMenuItem("Cấu hình khởi động cùng Windows");
            startupConfigItem.Click += (s, e) => ShowStartupConfigForm();

            var defenderItem = new ToolStripMenuItem("Thêm vào Windows Defender Exclusions");
            defenderItem.Click += (s, e) => AddToDefenderExclusions();

            var certDiagItem = new ToolStripMenuItem("Kiểm tra Certificate/Token");
            certDiagItem.Click += (s, e) => ShowCertificateDiagnostic();

            var clusterConfigItem = new ToolStripMenuItem("Cấu hình Clusters ký số");
            // Always added to the menu, but its visibility is decided on each Opening, so by
            // default it stays out of reach.
            clusterConfigItem.Click += (s, e) => ShowClusterConfigForm();

            var separatorItem = new ToolStripSeparator();

            var closeItem = new ToolStripMenuItem("Đóng ứng dụng");
            closeItem.Click += (s, e) =>
            {
                // Removed from the notification area before the program ends.
                notifyIcon.Dispose();
                // Application.Exit closes open forms and ends the message loops, so the main form
                // is not closed separately here.
                Application.Exit();
            };

            // Add items to context menu
            notifyIconContextMenu.Items.Add(startupStatusItem);
            notifyIconContextMenu.Items.Add(startupConfigItem);
            notifyIconContextMenu.Items.Add(defenderItem);
            notifyIconContextMenu.Items.Add(certDiagItem);
            notifyIconContextMenu.Items.Add(clusterConfigItem);
            notifyIconContextMenu.Items.Add(separatorItem);
            notifyIconContextMenu.Items.Add(closeItem);

            // Update startup status when menu opens
            notifyIconContextMenu.Opening += (s, e) =>
            {
                // Runs before the menu is drawn, so the status reflects the registration state at
                // each right-click rather than at startup.
                UpdateStartupStatusMenu();
                // Chỉ hiển thị "Cấu hình Clusters ký số" khi giữ phím Ctrl và Shift
                clusterConfigItem.Visible = (Control.ModifierKeys & (Keys.Control | Keys.Shift)) == (Keys.Control | Keys.Shift);
            };

            this.notifyIcon.ContextMenuStrip = notifyIconContextMenu;
        }

        private void ShowStartupConfigForm()
        {
            // ShowDialog blocks until the dialog closes; the using declaration then disposes the
            // form when the method ends.
            using var startupForm = new StartupConfigForm();
            startupForm.ShowDialog(this.mainForm);
        }

        private void AddToDefenderExclusions()
        {
            try
            {
                // Looked up in the executable's folder; when it is absent, a warning points the
                // user elsewhere instead of launching anything.
                string scriptPath = Path.Combine(Application.StartupPath, "AddToDefenderExclusion.ps1");
                if (File.Exists(scriptPath))
                {
                    // UseShellExecute must be true for the runas verb, which asks Windows for
                    // elevation; if the user declines, Process.Start throws and the catch below
                    // reports it. The call returns without waiting for the script to finish.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-ExecutionPolicy Bypass -File \"{scriptPath}\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                }
                else
                {
                    MessageBox.Show("Không tìm thấy script PowerShell để thêm vào Windows Defender Exclusions.\n\nVui lòng chạy shortcut 'Thêm vào Windows Defender' từ Start Menu hoặc Desktop.", "Thiếu file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Also reached when the elevation prompt is declined or powershell.exe cannot be
                // started.
                MessageBox.Show("Lỗi khi chạy script: " + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowClusterConfigForm()
        {
            using var clusterForm = new ClusterConfigForm();
            clusterForm.ShowDialog(this.mainForm);
        }

        private void ShowCertificateDiagnostic()
        {
            try
            {
                // Construction sits inside the try too, so a failure in the form's constructor
                // becomes a message box instead of reaching the menu's click handler.
                using var diagnosticForm = new CertificateDiagnosticForm();
                diagnosticForm.ShowDialog(this.mainForm);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lỗi khi mở công cụ chẩn đoán: {ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateStartupStatusMenu()
        {
            // The glyph of the last opening is replaced below.
            startupStatusItem.Image?.Dispose();
            // Only the boolean result is used: true gives green text and a drawn checkmark, false
            // gives orange text and the system warning icon.
            if (WebSocket.IsStartupRegistered())
            {
                startupStatusItem.Text = "Đã đăng ký khởi động cùng Windows";
                startupStatusItem.ForeColor = Color.Green;
                startupStatusItem.Image = CreateCheckmarkIcon();
            }
            else
            {
                startupStatusItem.Text = "Chưa đăng ký khởi động cùng Windows";
                startupStatusItem.ForeColor = Color.Orange;
                // ToBitmap returns a new bitmap, so disposing it on the next opening leaves the
                // shared system icon intact.
                startupStatusItem.Image = SystemIcons.Warning.ToBitmap();
            }
        }

        /// <summary>
        /// Draws a 16x16 green disc with a white tick; the returned bitmap belongs to the caller,
        /// which here is the status item until the next refresh disposes it.
        /// </summary>
        private Bitmap CreateCheckmarkIcon()
        {
            var bitmap = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // A Bitmap created from a width and height is 32bpp ARGB, so clearing to
                // transparent keeps the corners outside the disc see-through.
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Vẽ vòng tròn xanh
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(25, 135, 84)))
                {
                    // Bounds 1 to 15 on both axes leave a one-pixel margin inside the 16-pixel
                    // image.
                    g.FillEllipse(brush, 1, 1, 14, 14);
                }

                // Vẽ dấu tích trắng
                using (Pen pen = new Pen(Color.White, 2.5f))
                {
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    // The strokes meet at (7,11): a short leg from (4,8), then a longer leg up to
                    // (12,4); the round join and 2.5 px width keep the corner smooth.
                    g.DrawLine(pen, 4, 8, 7, 11);
                    g.DrawLine(pen, 7, 11, 12, 4);
                }
            }
            // Returned after the Graphics object is disposed, so all drawing has been flushed into
            // the bitmap.
            return bitmap;
        }
    }
}
