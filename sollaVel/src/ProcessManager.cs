using System;
using System.Diagnostics;
using System.Windows.Forms;

public class ProcessManager
{
    public static void BringWindowToFront(Form form)
    {
        try
        {
            // Null or disposed forms are ignored rather than raising.
            if (form != null && !form.IsDisposed)
            {
                // Đưa cửa sổ lên top trong Forms
                form.TopMost = true;
                form.TopMost = false; // Reset để có thể bị che nếu user muốn
                form.Activate();
                form.BringToFront();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only raises a form of this application whose handle equals the process's main window;
    /// processes with no window do nothing.
    /// </summary>
    public static void SetProcessAlwaysTopSafe(Process process)
    {
        // All exceptions are swallowed, so failure to raise a window is silent.
        try
        {
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.Handle == process.MainWindowHandle)
                    {
                        f.TopMost = true;
                        f.TopMost = false; // Reset TopMost để có thể bị che
                        f.Activate();
                        f.BringToFront();
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
