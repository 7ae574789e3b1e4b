using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sollaVel.Utils;

namespace sollaVel
{
    public class TokenSigning
    {
        private RSA rsaCryptoService;
        private String certBase64;
        private String certSerial;
        private String extensionNonce;
        
        // Callback để gửi phản hồi thay vì StandardStreamOut
        private Action<string> _responseCallback;

        public TokenSigning(Action<string> responseCallback)
        {
            _responseCallback = responseCallback;
        }

        private void SignWithJArray(JArray arrayInput)
        {
            try
            {
                SignXmlArray(arrayInput);
                return;
            }
            catch (Exception exception)
            {
                ErrorLog.LogException(exception, "Loi trong SignWithJArray", "velraRia_ErrorLog.txt");

                if (exception.Message.Contains("cancelled by the user"))
                {
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                }
                else
                {
                    OpenErrorStandardStreamOut("Loi ky so:" + exception.Message, "technical_error");
                }
            }
        }

        public Int32 OpenStandardStreamIn(String str1)
        {
            if (String.IsNullOrWhiteSpace(str1))
                return 1;

            if (!str1.Contains("type") || !str1.Contains("nonce"))
            {
                OpenErrorStandardStreamOut("Khong co gia tri.", "invalid_argument");
                return 1;
            }

            String[] arrayStr = new String[] { "\\" };
            for (int i = 0; i <= 0; i++)
            {
                str1 = str1.Replace(arrayStr[i], string.Empty);
            }

            JObject obj2 = JsonConvert.DeserializeObject<JObject>(str1);

            string str2 = obj2["type"].Value<string>();
            extensionNonce = obj2["nonce"].Value<string>();

            if (str2.Contains("CERT"))
            {
                GetCertSerial();
                return 0;
            }

            String str3 = obj2["hashtype"]?.Value<string>() ?? "";

            if (str3.ToLower().Equals("xml") || str3.ToLower().Equals("xmlwithcert"))
            {
                certBase64 = obj2["cert"].Value<string>();


                if (obj2["hash"]?.Type == JTokenType.Array)
                {
                    SignWithJArray(obj2["hash"].Value<JArray>());
                }
                else if (obj2["hash"]?.Type == JTokenType.String)
                {
                    SignXMLData(obj2["hash"].Value<string>());
                }
                else
                {
                    OpenErrorStandardStreamOut("Khong co gia tri.", "invalid_argument");
                    return 1;
                }
            }
            else
            {
                OpenErrorStandardStreamOut("Khong co gia tri.", "invalid_argument");
                return 1;
            }
            return 0;
        }

        private void OpenErrorStandardStreamOut(String msgdata, String result)
        {
            String str1 = "{\"api\": 1,\"nonce\": \"";
            String str2 = "\",\"result\": \"";
            String str3 = "}";

            String str = str1 + extensionNonce + str2 + result + "\",\"message\": " + JsonConvert.ToString(msgdata) + str3;
            
            // Thay thế StandardStreamOut.WriteLine bằng callback
            _responseCallback.Invoke(str);
        }

        private void OpenStandardMessageStreamOut(String message, String result)
        {
            String str1 = "{\"api\": 1,\"nonce\": \"";
            String str2 = "\",\"result\": \"";
            String str3 = "}";

            String str = str1 + extensionNonce + str2 + result + "\"," + message + str3;
            
            // Thay thế StandardStreamOut.WriteLine bằng callback
            _responseCallback.Invoke(str);
        }

        private void SelectCertificate()
        {
            try
            {
                System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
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
                ErrorLog.LogException(ex, "Loi trong SelectCertificate", "velraRia_ErrorLog.txt");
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
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                }
                else
                {
                    OpenErrorStandardStreamOut("Loi lay chung thu: " + exc.Message, "technical_error");
                }
                return;
            }
            OpenStandardMessageStreamOut("\"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");
        }

        private void GetPrivateKey(string certBase64Input) //Ky tren host
        {
            try
            {
                rsaCryptoService = null;
                X509Certificate cert = new X509Certificate(Convert.FromBase64String(certBase64Input));

                //Co sau bang mo khoa cua chung thu so su dung can bang tim duoc chung thu so dung
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (var tempcert in store.Certificates)
                {
                    if (tempcert.GetSerialNumberString().ToUpper().Equals(cert.GetSerialNumberString().ToUpper()))
                    {
                        rsaCryptoService = tempcert.GetRSAPrivateKey();
                        break;
                    }
                }

                store.Close();
                if (rsaCryptoService == null)
                    throw new Exception("Can not find private key");
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong GetPrivateKey", "velraRia_ErrorLog.txt");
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
                    var sig = Convert.ToBase64String(rsaCryptoService.SignHash(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                    arraySignature.Add(sig);
                }

                OpenStandardMessageStreamOut("\"signature\":" + ((Object)arraySignature).ToString().Replace("\r\n", string.Empty) + ", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");

            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong SignXmlArray", "velraRia_ErrorLog.txt");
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
                var rs = rsaCryptoService.SignHash(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                OpenStandardMessageStreamOut("\"signature\":\"" + Convert.ToBase64String(rs) + "\", \"cert\":\"" + certBase64 + "\", \"serial\": \"" + certSerial + "\"", "ok");

            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "Loi trong SignXMLData", "velraRia_ErrorLog.txt");
                if (ex.Message.Contains("cancelled by the user"))
                {
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                }
                else
                {
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
                }
            }
        }

    }
}
