/*
 * Runs the app as a tray-only context: a notification-area icon with a tooltip appears and shows a
 * short start-up balloon, and no window opens here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace sollaVel
{
    public class MyCustomApplicationContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;

        public MyCustomApplicationContext()
        {
            notifyIcon = new NotifyIcon();
            // The same icon as NotifyIconManager's; without one the tray shows nothing.
            notifyIcon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"chrome_token_sign.ico"));
            notifyIcon.Text = "Công cụ kí số";
            notifyIcon.Visible = true;
            notifyIcon.ShowBalloonTip(1000, "Công cụ ký số", "Đã chạy", ToolTipIcon.None);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the NotifyIcon removes it from the tray; without this it can linger
                // until the mouse passes over it.
                notifyIcon?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
