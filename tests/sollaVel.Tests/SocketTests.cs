/*
 * Drives the running program through its local WebSocket the way a web page does, and checks the
 * JSON it answers. Ask opens one connection per message and collects one reply. App.Main starts
 * the program once for the whole run, and Signer puts the test certificate in the user's My store.
 * The certificate test answers the program's dialog from the test thread while Ask waits on
 * another task. AllowedOrigins is set back to empty after the test that changes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using sollaVel.Utils;
using Xunit;

namespace sollaVel.Tests
{
    public class SocketTests
    {
        /// <summary>The answer to one message, or null when the program closes the socket instead.</summary>
        private static string Ask(string message, string origin = null)
        {
            using (var socket = new ClientWebSocket())
            {
                if (origin != null)
                    socket.Options.SetRequestHeader("Origin", origin);
                // The program listens on this fixed local port, and the connect fails if it has
                // not started, which is why each test touches App.Main first.
                socket.ConnectAsync(new Uri("ws://127.0.0.1:24393"), CancellationToken.None).Wait();
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                var answer = new MemoryStream();
                var buffer = new byte[8192];
                WebSocketReceiveResult result;
                // A reply can span several frames, so chunks of up to 8192 bytes are gathered
                // until EndOfMessage.
                do
                {
                    // A new 30-second token on each receive bounds the wait for the program. On
                    // timeout, Result throws instead of hanging.
                    result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token).Result;
                    // A Close frame instead of text means the program refused the message, which
                    // Ask reports as null.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    answer.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                return Encoding.UTF8.GetString(answer.ToArray());
            }
        }

        [Fact]
        public void Start_BringsUpTheTrayTheSocketAndTheRunValue()
        {
            // Console output is captured to see the program log the connection opening and
            // closing.
            var console = new StringWriter();
            var standardOut = Console.Out;
            Console.SetOut(console);

            // The first access starts the program through App's lazy start.
            var main = App.Main;

            Assert.False(main.Visible);
            Assert.False(main.ShowInTaskbar);
            var icon = (NotifyIcon)App.Field(App.Field(main, "notifyIconManager"), "notifyIcon");
            Assert.True(icon.Visible);
            Assert.Equal("Công cụ ký số", icon.Text);
            // A message with no type is refused as invalid_argument, and the reply's nonce is
            // empty rather than n1.
            Assert.Equal("{\"api\": 1,\"nonce\": \"\",\"result\": \"invalid_argument\",\"message\": \"Khong co gia tri.\"}", Ask("{\"nonce\":\"n1\"}"));
            // The close is logged after Ask returns, so the test waits for it before reading the
            // captured text.
            App.WaitFor(() => console.ToString().Contains("Close!") ? "" : null);
            Assert.Contains("Open!", console.ToString());
            Console.SetOut(standardOut);
            // App starts the program with AutoRegisterStartup on, so the program writes its own
            // path under the Run key. The value is then removed and the setting turned off, so
            // later starts do not write it.
            Assert.Equal(Application.ExecutablePath, App.Run.GetValue("sollaVel"));
            App.Run.DeleteValue("sollaVel");
            ConfigurationHelper.SetAppSetting("AutoRegisterStartup", "false");

            // Started without the icon beside the exe, the program ends and logs why.
            string copy = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Every file beside the test assembly is copied except the .ico files, so the copy
            // lacks its icon.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !f.EndsWith(".ico")))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(copy, "sollaVel.exe")}\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Sixty seconds is the limit. Past that, the process is killed and the log is
                // checked anyway.
                if (!process.WaitForExit(60000))
                    process.Kill();
            }
            // The error log in the copied folder must name the icon path that was missing.
            Assert.Contains(Path.Combine(copy, "chrome_token_sign.ico"), File.ReadAllText(Path.Combine(copy, "velraRia_ErrorLog.txt")));
        }

        [Fact]
        public void APage_IsAnsweredOnlyFromAnAllowedOrigin()
        {
            // Calling anything on App.Main only makes sure the program is running.
            App.Main.GetHashCode();
            string answer = "{\"api\": 1,\"nonce\": \"\",\"result\": \"invalid_argument\",\"message\": \"Khong co gia tri.\"}";

            // For an origin that is not allowed, the program closes the socket, so Ask returns
            // null.
            Assert.Null(Ask("{\"nonce\":\"o1\"}", "https://other.example"));
            ConfigurationHelper.SetAppSetting("AllowedOrigins", "https://sign.example");
            try
            {
                Assert.Equal(answer, Ask("{\"nonce\":\"o2\"}", "https://sign.example"));
            }
            finally
            {
                // Set back to empty, the setting the other tests run under.
                ConfigurationHelper.SetAppSetting("AllowedOrigins", "");
            }
        }

        [Fact]
        public void TwoClientsAtOnce_EachGetTheirOwnAnswer()
        {
            App.Main.GetHashCode();

            // Both requests ask at the same time for the same 20-byte digest to be signed with the
            // store certificate.
            var answers = Task.WhenAll(
                Task.Run(() => Ask("{\"type\":\"SIGN\",\"nonce\":\"a\",\"hashtype\":\"xml\",\"cert\":\"" + Signer.Base64 + "\",\"hash\":\"" + Convert.ToBase64String(new byte[20]) + "\"}")),
                Task.Run(() => Ask("{\"type\":\"SIGN\",\"nonce\":\"b\",\"hashtype\":\"xml\",\"cert\":\"" + Signer.Base64 + "\",\"hash\":\"" + Convert.ToBase64String(new byte[20]) + "\"}"))).Result;

            // Task.WhenAll keeps the tasks' order, so getting a then b means each connection
            // received the answer with its own nonce, not the other's.
            Assert.Equal(new[] { "a", "b" }, answers.Select(a => (string)JObject.Parse(a)["nonce"]));
        }

        [Fact]
        public void Cert_TheChosenCertificateComesBack_CancelIsUserCancelled()
        {
            App.Main.GetHashCode();
            var cert = Signer.Cert;

            var answer = Task.Run(() => Ask("{\"type\":\"CERT\",\"nonce\":\"n1\"}"));
            // The CERT request opens the certificate list, and Window waits until the list is
            // visible.
            var picker = App.Window("Danh sách chứng thư");
            // ToList forces the lazy Select to run inside On, on the UI thread. The Select marks
            // the row whose certificate has the test's thumbprint and clears the others.
            App.On(picker, () => App.Find<ListView>(picker, l => true).Items.Cast<ListViewItem>()
                .Select(i => i.Selected = ((X509Certificate2)i.Tag).Thumbprint == cert.Thumbprint).ToList());
            App.Press("Danh sách chứng thư", "OK");
            // The answer carries the chosen certificate as base64 DER, together with its serial
            // number.
            Assert.Equal("{\"api\": 1,\"nonce\": \"n1\",\"result\": \"ok\",\"cert\":\"" + Signer.Base64 + "\", \"serial\": \"" + cert.SerialNumber + "\"}", answer.Result);

            answer = Task.Run(() => Ask("{\"type\":\"CERT\",\"nonce\":\"n2\"}"));
            // Press waits until the list is shown again for the second request.
            App.Press("Danh sách chứng thư", "Cancel");
            Assert.Equal("{\"api\": 1,\"nonce\": \"n2\",\"result\": \"user_cancelled\",\"message\": \"Huy ky so.\"}", answer.Result);
        }

        [Fact]
        public void Sign_EachSha1DigestIsSignedWithTheStoreKeyOfThatCertificate()
        {
            App.Main.GetHashCode();
            byte[] first = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("first"));
            byte[] second = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("second"));
            // PublicKey.Key gives an RSACryptoServiceProvider here, and its VerifyHash takes the
            // hash algorithm by OID.
            var key = (RSACryptoServiceProvider)Signer.Cert.PublicKey.Key;

            var one = JObject.Parse(Ask("{\"type\":\"SIGN\",\"nonce\":\"s1\",\"hashtype\":\"xml\",\"cert\":\"" + Signer.Base64 + "\",\"hash\":\"" + Convert.ToBase64String(first) + "\"}"));
            // The hash value may be one base64 string or an array of them.
            var many = JObject.Parse(Ask("{\"type\":\"SIGN\",\"nonce\":\"s2\",\"hashtype\":\"xml\",\"cert\":\"" + Signer.Base64 + "\",\"hash\":[\"" + Convert.ToBase64String(first) + "\",\"" + Convert.ToBase64String(second) + "\"]}"));

            Assert.Equal("ok", (string)one["result"]);
            Assert.True(key.VerifyHash(first, CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String((string)one["signature"])));
            // An array of hashes gives back an array of signatures in the same order.
            var signatures = many["signature"].Select(s => Convert.FromBase64String((string)s)).ToArray();
            Assert.True(key.VerifyHash(first, CryptoConfig.MapNameToOID("SHA1"), signatures[0]));
            Assert.True(key.VerifyHash(second, CryptoConfig.MapNameToOID("SHA1"), signatures[1]));
        }

        [Fact]
        public void Sign_WhatItCannotSign_IsAnsweredWithTheError()
        {
            App.Main.GetHashCode();
            Func<string, string, string, JObject> sign = (hashtype, cert, hash) =>
                JObject.Parse(Ask("{\"type\":\"SIGN\",\"nonce\":\"s3\",\"hashtype\":\"" + hashtype + "\",\"cert\":\"" + cert + "\"" + (hash == null ? "" : ",\"hash\":" + hash) + "}"));
            string digest = "\"" + Convert.ToBase64String(new byte[20]) + "\"";
            var roots = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            roots.Open(OpenFlags.ReadOnly);
            // A certificate taken from the machine's Root store, which the test relies on having
            // no key in the user's My store.
            string notInMyStore = Convert.ToBase64String(roots.Certificates[0].RawData);

            // A cert value that is not a certificate gives technical_error, with the message
            // starting with the Loi ky so: prefix.
            var answer = sign("xml", "AAAA", digest);
            Assert.Equal("technical_error", (string)answer["result"]);
            Assert.StartsWith("Loi ky so:", (string)answer["message"]);
            Assert.Equal("Loi ky so:Can not find private key", (string)sign("xml", notInMyStore, digest)["message"]);
            // Only the xml hashtype is accepted here: pdf gives invalid_argument, and so does a
            // request with no hash.
            Assert.Equal("invalid_argument", (string)sign("pdf", Signer.Base64, digest)["result"]);
            Assert.Equal("invalid_argument", (string)sign("xml", Signer.Base64, null)["result"]);
        }
    }
}
