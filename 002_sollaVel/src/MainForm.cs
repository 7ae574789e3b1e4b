using System;
using System.Windows.Forms;
using sollaVel.Utils;

namespace sollaVel
{
    /// <summary>
    /// The program's main window: never shown and not in the taskbar. Once it has a handle it
    /// brings up the tray icon and the signing socket.
    /// </summary>
    public class MainForm : Form
    {
        private NotifyIconManager notifyIconManager;

        public MainForm()
        {
            this.ShowInTaskbar = false;
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            base.SetVisibleCore(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            notifyIconManager = new NotifyIconManager(this);
            WebSocket.Start(Handle);
        }
    }
}
