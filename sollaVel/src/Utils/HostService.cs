using System;
using System.ServiceModel;
using sollaVel.ServiceReference;

namespace sollaVel.Utils
{
    /// <summary>
    /// Builds a WCF client for the filing web service. Any failure is logged to wcf.log and returns
    /// null, so callers must check for null.
    /// </summary>
    class HostService
    {
        /// <summary>
        /// Tạo một phiên bản mới của dịch vụ WCF dựa trên URI điểm cuối đã cho.
        /// </summary>
        /// <param name="endpointUri">URI điểm cuối của dịch vụ WCF.</param>
        /// <returns>Một phiên bản mới của dịch vụ WCF hoặc null nếu có lỗi xảy ra trong quá trình tạo.</returns>
        public static ServicesClient CreateService(string endpointUri)
        {
            try
            {
                var binding = new BasicHttpBinding();
                // Plain-HTTP default, which sends credentials without TLS. It is switched to
                // Transport below when the URI looks like HTTPS.
                binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
                // All size and reader quotas are raised to int.MaxValue so large filings are not
                // rejected by WCF's much smaller default limits.
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                binding.MaxBufferPoolSize = int.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.ReaderQuotas.MaxDepth = int.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.SendTimeout = TimeSpan.FromMinutes(10);
                binding.ReceiveTimeout = TimeSpan.FromMinutes(10);

                var endpointAddress = new EndpointAddress(endpointUri);
                // This matches "https" anywhere in the string, not only in the scheme.
                if (endpointUri.Contains("https"))
                {
                    binding.Security.Mode = BasicHttpSecurityMode.Transport;
                    SecurityHelper.SetSecurityProtocol(endpointUri);
                }

                return new ServicesClient(binding, endpointAddress);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog("wcf.log", $"Error creating WCF service: {ex.Message}", ex.StackTrace, "HostService.CreateService");
                return null;
            }
        }
    }
}
