using System;
using System.Threading;
using System.Windows.Forms;
using sollaVel.ZALDEZO;
using sollaVel.Utils;

namespace sollaVel
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Kiểm tra nếu ứng dụng đã chạy thì không chạy nữa
            using var _ = new Mutex(true, "sollaVel_Core8", out bool isNew);
            if (!isNew)
            {
                MessageBox.Show("Ứng dụng đã được khởi động và đang chạy!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Force the configuration helper to initialize before the UI starts
                ConfigurationHelper.GetAppSetting("urlCloudCa", "NOT_FOUND");
                System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(RsaPkCs1Sha256SignatureDescription), CONST.ALGO_ID_SIGNATURE_RSA_SHA256);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // Startup or UI failures are logged before re-throwing, so the process still
                // terminates with the original exception.
                ErrorLog.WriteToErrorLog(ZaldezoSign.fileLog, ex.Message, ex.StackTrace, "Loi ", "");
                throw; // Re-throw after logging
            }
        }
    }
}
