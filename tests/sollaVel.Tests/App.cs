using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using sollaVel;
using sollaVel.Utils;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("sollaVel.Tests.ByName", "sollaVel.Tests")]

namespace sollaVel.Tests
{
    /// <summary>Runs the test classes in the order of their collection names, "Z …" last.</summary>
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    /// <summary>
    /// The program, started once as a user starts it (its own Main on a UI thread), and what the
    /// tests do with its windows.
    /// </summary>
    static class App
    {
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static readonly Lazy<MainForm> main = new Lazy<MainForm>(Start);
        public static Thread UiThread;

        public static MainForm Main => main.Value;

        private static MainForm Start()
        {
            // As on Windows, where the Run key always exists.
            Registry.CurrentUser.CreateSubKey(RunKey);
            ConfigurationHelper.SetAppSetting("AutoRegisterStartup", "true");
            UiThread = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            // Mono lists only shown forms in Application.OpenForms: the hidden main window is found
            // among all the windows it made.
            var windows = (Hashtable)typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd")
                .GetField("windows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var main = WaitFor(() =>
            {
                try
                {
                    return windows.Keys.Cast<IntPtr>().Select(Control.FromHandle).OfType<MainForm>().FirstOrDefault(f => Field(f, "notifyIconManager") != null);
                }
                catch (InvalidOperationException)
                {
                    return null; // the UI thread added a window meanwhile
                }
            });
            // Returns once the UI thread pumps messages, after the rest of the start's own work.
            main.Invoke(new Action(() => { }));
            return main;
        }

        /// <summary>
        /// The Run key, left open: under Mono, closing a handle to a key breaks every other open
        /// handle to it, the program's own among them.
        /// </summary>
        public static RegistryKey Run => Registry.CurrentUser.OpenSubKey(RunKey, true);

        public static ContextMenuStrip Tray =>
            ((NotifyIcon)Field(Field(Main, "notifyIconManager"), "notifyIcon")).ContextMenuStrip;

        public static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Clicks a tray menu item on the UI thread, as the user does, without waiting.</summary>
        public static void Click(string menuItem)
        {
            var item = Tray.Items.Cast<ToolStripItem>().First(i => i.Text == menuItem);
            Main.BeginInvoke(new Action(item.PerformClick));
        }

        public static T WaitFor<T>(Func<T> find) where T : class
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                T found = find();
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        public static Form[] Forms()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Form[0];
            }
        }

        public static Form Window(string title) =>
            WaitFor(() => Forms().FirstOrDefault(f => f.Visible && f.Text == title));

        /// <summary>Runs the function on the window's thread and returns its result.</summary>
        public static T On<T>(Control control, Func<T> read) => (T)control.Invoke(read);

        /// <summary>
        /// Presses the button once the window shows it, without waiting for what the press opens.
        /// </summary>
        public static void Press(string title, string button)
        {
            Form form = Window(title);
            Button found = WaitFor(() => On(form, () => Find<Button>(form, b => b.Text == button)));
            form.BeginInvoke(new Action(found.PerformClick));
        }

        /// <summary>Closes the message box with that caption and returns its text.</summary>
        public static string Dismiss(string caption)
        {
            Form box = Window(caption);
            string text = On(box, () => (string)Field(box, "msgbox_text"));
            box.BeginInvoke(new Action(box.Close));
            WaitFor(() => Forms().Contains(box) ? null : box);
            return text;
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
            root.Controls.Cast<Control>().Select(c => c is T t && match(t) ? t : Find(c, match)).FirstOrDefault(c => c != null);
    }

    /// <summary>A certificate with its key in the user's My store, put there as a user does it (certmgr).</summary>
    static class Signer
    {
        private static readonly Lazy<X509Certificate2> cert = new Lazy<X509Certificate2>(() =>
        {
            string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signer.pfx");
            Process.Start(new ProcessStartInfo("certmgr", $"-add -c -p test My \"{pfx}\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            return new X509Certificate2(pfx, "test", X509KeyStorageFlags.Exportable);
        });

        public static X509Certificate2 Cert => cert.Value;
        public static string Base64 => Convert.ToBase64String(Cert.RawData);
    }
}
