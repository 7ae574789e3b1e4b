/*
 * Answers JSON requests by signing with a certificate from the current user's personal store, and
 * reports every outcome as a JSON string passed to the callback given at construction.
 * HandleMessage parses a request and stores its nonce. It then routes either to a Windows
 * certificate picker or to signing one or many Base64 hashes. Signing finds the private key by
 * matching the serial number of the certificate sent in the request. The nonce, certificate and
 * serial live in instance fields shared across these steps, so calls on one instance must not
 * overlap.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sollaVel.Utils;
using sollaVel.ZALDEZO;

namespace sollaVel
{
    public class TokenSigning
    {
        private RSA privateKey;
        private String certBase64;
        private String certSerial;
        /// <summary>
        /// This is echoed in every reply so the caller can pair replies with requests; an error
        /// sent before a request's nonce is parsed carries the previous value.
        /// </summary>
        private String nonce;
        
        // Callback để gửi phản hồi
        private Action<string> _responseCallback;

        public TokenSigning(Action<string> responseCallback)
        {
            _responseCallback = responseCallback;
        }

        /// <summary>
        /// Wraps SignXmlArray, which rethrows, and turns its exceptions into replies: text
        /// containing "cancelled by the user" gives user_cancelled, and anything else gives
        /// technical_error.
        /// </summary>
        private void SignWithJArray(JArray arrayInput)
        {
            try
            {
                SignXmlArray(arrayInput);
                return;
            }
            catch (Exception exception)
            {
                ErrorLog.LogException(exception, "Loi trong SignWithJArray", ZaldezoSign.fileLog);

                if (exception.Message.Contains("cancelled by the user"))
                {
                    SendError("Huy ky so.", "user_cancelled");
                }
                else
                {
                    SendError("Loi ky so:" + exception.Message, "technical_error");
                }
            }
        }

        /// <summary>
        /// Returns 0 once a request is routed, with its reply sent through the callback, and 1 when
        /// it is rejected earlier. A blank message returns 1 and sends no reply. Parse errors are
        /// not caught here.
        /// </summary>
        public Int32 HandleMessage(String message)
        {
            if (String.IsNullOrWhiteSpace(message))
                return 1;

            if (!message.Contains("type") || !message.Contains("nonce"))
            {
                SendError("Khong co gia tri.", "invalid_argument");
                return 1;
            }

            // Every backslash is stripped before parsing, so text written with escaped quotes
            // parses as plain JSON.
            message = message.Replace("\\", string.Empty);

            JObject request = JsonConvert.DeserializeObject<JObject>(message);

            string type = request["type"].Value<string>();
            nonce = request["nonce"].Value<string>();

            // Any type that contains CERT takes the certificate path, and no hashtype is needed
            // for it.
            if (type.Contains("CERT"))
            {
                GetCertSerial();
                return 0;
            }

            String hashType = request["hashtype"]?.Value<string>() ?? "";

            if (hashType.ToLower().Equals("xml") || hashType.ToLower().Equals("xmlwithcert"))
            {
                certBase64 = request["cert"].Value<string>();


                // hash may be a JSON array of Base64 digests, which gives an array reply, or a
                // single Base64 string; any other token, or a missing hash, is rejected.
                if (request["hash"]?.Type == JTokenType.Array)
                {
                    SignWithJArray(request["hash"].Value<JArray>());
                }
                else if (request["hash"]?.Type == JTokenType.String)
                {
                    SignXMLData(request["hash"].Value<string>());
                }
                else
                {
                    SendError("Khong co gia tri.", "invalid_argument");
                    return 1;
                }
            }
            else
            {
                SendError("Khong co gia tri.", "invalid_argument");
                return 1;
            }
            return 0;
        }

        private void SendError(String msgdata, String result)
        {
            // The message goes through JsonConvert.ToString, so it is quoted and escaped; nonce
            // and result are inserted as they are.
            String response = "{\"api\": 1,\"nonce\": \"" + nonce + "\",\"result\": \"" + result + "\",\"message\": " + JsonConvert.ToString(msgdata) + "}";
            _responseCallback.Invoke(response);
        }

        private void SendResult(String message, String result)
        {
            // message must be ready-made JSON members. For message "cert":"AA" and result ok, the
            // reply is {"api": 1,"nonce": "<nonce>","result": "ok","cert":"AA"}.
            String response = "{\"api\": 1,\"nonce\": \"" + nonce + "\",\"result\": \"" + result + "\"," + message + "}";
            _responseCallback.Invoke(response);
        }

        private void SelectCertificate()
        {
            try
            {
                System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                // A background thread waits 500 ms and then calls
                // ProcessManager.SetProcessAlwaysTopSafe on this process, while the picker below
                // blocks the current thread.
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    System.Threading.Thread.Sleep(500);
                    ProcessManager.SetProcessAlwaysTopSafe(process);
                }).Start();

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(
                    store.Certificates,
                    "Danh sách chứng thư",
                    "Chọn chứng thư để ký số",
                    X509SelectionFlag.SingleSelection,
                    process.MainWindowHandle);
                // An empty selection means the picker was dismissed; callers match this exception
                // text to send user_cancelled instead of technical_error.
                if (collection.Count <= 0)
                {
                    store.Close();
                    throw new Exception("Action cancelled by the user");
                }
                X509Certificate2Enumerator enumerator = collection.GetEnumerator();
                enumerator.MoveNext();
                certSerial = enumerator.Current.SerialNumber;
                certBase64 = Convert.ToBase64String(enumerator.Current.Export(X509ContentType.Cert));
                store.Close();
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong SelectCertificate", ZaldezoSign.fileLog);
                throw;
            }
        }

        //host lay thong tin serial cert
        private void GetCertSerial()
        {
            try
            {
                SelectCertificate();
            }
            catch (Exception exc)
            {
                if (exc.Message.Contains("cancelled by the user"))
                {
                    SendError("Huy ky so.", "user_cancelled");
                }
                else
                {
                    SendError("Loi lay chung thu: " + exc.Message, "technical_error");
                }
                return;
            }
            SendResult("\"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
        }

        private void GetPrivateKey(string certBase64Input) //Ky tren host
        {
            try
            {
                privateKey = null;
                // Only this certificate's serial number is used; the store is searched for the
                // same serial, compared case-insensitively, and the key is taken from that entry.
                X509Certificate cert = new X509Certificate(Convert.FromBase64String(certBase64Input));

                //Co sau bang mo khoa cua chung thu so su dung can bang tim duoc chung thu so dung
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (var tempcert in store.Certificates)
                {
                    if (tempcert.GetSerialNumberString().ToUpper().Equals(cert.GetSerialNumberString().ToUpper()))
                    {
                        // The loop stops at the first serial match even if that entry has no RSA
                        // private key, in which case the null check below throws.
                        privateKey = tempcert.GetRSAPrivateKey();
                        break;
                    }
                }

                store.Close();
                if (privateKey == null)
                    throw new Exception("Can not find private key");
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong GetPrivateKey", ZaldezoSign.fileLog);
                throw;
            }

        }

        //Ky so du lieu XML
        private void SignXmlArray(JArray hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);
                JArray arraySignature = new JArray();
                foreach (JToken jsonHash in hashValue.Children())
                {
                    string hashString = (string)jsonHash;

                    //Ky tren host
                    byte[] data = Convert.FromBase64String(hashString);
                    // Each decoded value is signed directly as an already computed SHA-1 digest
                    // with PKCS#1 v1.5 padding; no hashing happens here.
                    var sig = Convert.ToBase64String(privateKey.SignHash(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                    arraySignature.Add(sig);
                }

                // Newlines from the indented JArray text are removed so the reply stays on one
                // line; the signatures keep the order of the input.
                SendResult("\"signature\":" + arraySignature.ToString().Replace("\r\n", string.Empty) + ", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");

            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong SignXmlArray", ZaldezoSign.fileLog);
                throw;
            }
        }

        private void SignXMLData(String hashValue)
        {
            try
            {
                GetPrivateKey(certBase64);
                string hash = hashValue.Trim();

                //Ky tren host
                byte[] data = Convert.FromBase64String(hash);
                // This is the same signing as in SignXmlArray, but the input is trimmed first, and
                // errors become replies here instead of being rethrown.
                var rs = privateKey.SignHash(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                SendResult("\"signature\":\"" + Convert.ToBase64String(rs) + "\", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");

            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong SignXMLData", ZaldezoSign.fileLog);
                if (ex.Message.Contains("cancelled by the user"))
                {
                    SendError("Huy ky so.", "user_cancelled");
                }
                else
                {
                    SendError("Loi ky so:" + ex.Message, "technical_error");
                }
            }
        }

    }
}
