/*
 * Runs a local WebSocket server that hands each incoming text message to TokenSigning and sends
 * its replies back on the same socket. It also manages an auto-start entry under the current
 * user's Windows Run key. Start installs the HTTPS validation callback, binds the listener and,
 * when configured, adds the startup entry. The registry key is opened once for the class and
 * shared by every startup method.
 */
using Fleck;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using sollaVel.Utils;

namespace sollaVel
{
    public static class WebSocket
    {
        /// <summary>
        /// Opened writable so the startup methods can set and delete values; Windows launches the
        /// programs listed under this key at user logon. If the key cannot be opened the field is
        /// null, and each startup method's catch block handles the resulting exception.
        /// </summary>
        private static RegistryKey registryKey =
            Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

        /// <summary>
        /// Accepts a server certificate only when the platform reported no policy errors at all. A
        /// name mismatch, an untrusted chain or a missing certificate each rejects it.
        /// </summary>
        public static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static void Start(IntPtr hwndParent)
        {
            // ServicePointManager's callback is process-wide, so it governs outgoing HTTPS
            // requests made through the .NET Framework web classes anywhere in the program.
            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                ValidateServerCertificate;

            FleckLog.Level = Fleck.LogLevel.Debug;

            // Listens on the loopback address only, on port 24393, without TLS. The second
            // argument turns off Fleck's dual-stack option.
            var server = new WebSocketServer("ws://127.0.0.1:24393", false);

            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // A browser always names the page's origin: only pages listed in AllowedOrigins
                    // may drive the signing tool. A local program that names none is let in.
                    string origin = socket.ConnectionInfo.Origin;
                    if (!string.IsNullOrEmpty(origin) && !ConfigurationHelper.GetAppSetting("AllowedOrigins")
                        .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(origin, StringComparer.OrdinalIgnoreCase))
                    {
                        socket.Close();
                        return;
                    }
                    System.Console.WriteLine("Open!");
                };

                socket.OnClose = () =>
                {
                    System.Console.WriteLine("Close!");
                };

                // A new TokenSigning is created for each message, so no state carries over between
                // messages. Its callback sends each result back to the socket that asked.
                socket.OnMessage = message =>
                {
                    TokenSigning signTool = new TokenSigning(
                        res => socket.Send(res)
                    );

                    signTool.HandleMessage(message);
                };

                // Every socket error is shown to the user in a message box.
                socket.OnError = ex =>
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                };
            });

            // Registration runs after the server has started, once for each call to Start.
            if (ShouldRegisterStartup())
            {
                RegisterInStartup();
            }
        }


        /// <summary>
        /// Returns true only when AutoRegisterStartup reads "true" in any letter case. A missing,
        /// empty or different value, or an exception while reading settings, gives false.
        /// </summary>
        private static bool ShouldRegisterStartup()
        {
            try
            {
                string autoRegister = ConfigurationHelper.GetAppSetting("AutoRegisterStartup", "false");

                if (!string.IsNullOrEmpty(autoRegister))
                {
                    return autoRegister.ToLower() == "true";
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the entry only when no value with that name exists, so an existing entry pointing
        /// elsewhere is left unchanged. Failures are ignored without any message.
        /// </summary>
        private static void RegisterInStartup()
        {
            try
            {
                if (registryKey.GetValue("sollaVel") == null)
                {
                    registryKey.SetValue(
                        "sollaVel",
                        System.Windows.Forms.Application.ExecutablePath
                    );
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike RegisterInStartup, this always overwrites the entry with the current executable
        /// path and shows the outcome in a message box.
        /// </summary>
        public static void RegisterStartupManually()
        {
            try
            {
                registryKey.SetValue(
                    "sollaVel",
                    System.Windows.Forms.Application.ExecutablePath
                );

                System.Windows.Forms.MessageBox.Show(
                    "Đã đăng ký khởi động cùng Windows thành công!",
                    "Thông báo",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Lỗi đăng ký khởi động: " + ex.Message,
                    "Lỗi",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Deletes the entry if it is present. When there is none, nothing happens and no message
        /// is shown.
        /// </summary>
        public static void UnregisterStartup()
        {
            try
            {
                if (registryKey.GetValue("sollaVel") != null)
                {
                    registryKey.DeleteValue("sollaVel");

                    System.Windows.Forms.MessageBox.Show(
                        "Đã hủy đăng ký khởi động cùng Windows thành công!",
                        "Thông báo",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information
                    );
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Lỗi hủy đăng ký: " + ex.Message,
                    "Lỗi",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Checks only whether a value with this name exists, not whether it points to this
        /// executable.
        /// </summary>
        public static bool IsStartupRegistered()
        {
            try
            {
                return registryKey.GetValue("sollaVel") != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
