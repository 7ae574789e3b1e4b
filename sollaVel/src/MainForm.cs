using System.Windows.Forms;
using sollaVel.Utils;

namespace sollaVel
{
    /// <summary>
    /// The program's main window: never shown and not in the taskbar. Its constructor makes its
    /// handle and brings up the tray icon and the signing socket, so a failure there reaches
    /// Program.Main's error log.
    /// </summary>
    public class MainForm : Form
    {
        private NotifyIconManager notifyIconManager;

        public MainForm()
        {
            this.ShowInTaskbar = false;
            CreateHandle();
            notifyIconManager = new NotifyIconManager(this);
            WebSocket.Start(Handle);
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }
    }
}
