/*
 * Sends bearer-authenticated REST calls and returns the response body as a string. Both public
 * methods build one client and request, then run the same request up to three times in a row with
 * no delay, stopping at the first response that has content and status 200. Before the third try,
 * an https address also resets the process TLS setting through SecurityHelper. Any other outcome,
 * thrown exceptions included, yields an empty string, so callers cannot tell a failure from an
 * empty body.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using RestSharp;
using System.Net.Security;
using System.Security.Authentication;
using sollaVel.ZALDEZO;

namespace sollaVel.Utils
{
    public class RestSharpAPI
    {
        /// <summary>
        /// Rewrites the address to https for DNS hosts first, sends path under the duongDan
        /// parameter, and writes each attempt's status, error message and body to the debug log.
        /// </summary>
        public static string CallAPIUsingRestSharp(string uri, string resource, string token, string path, Method method = Method.Post)
        {
            try
            {
                uri = UseHttpsForDomain(uri);

                var restClient = new RestClient(new Uri(uri));

                var request = new RestRequest(resource, method);

                request.AddHeader("Authorization", $"Bearer {token}");
                request.AddParameter("duongDan", path);

                // Execute does not throw on HTTP or network errors; they show up in StatusCode and
                // ErrorMessage and fall through to the next attempt, so the catch mostly sees
                // failures such as a null or malformed address.
                var response = restClient.Execute<object>(request);
                ErrorLog.WriteToErrorLog(ZaldezoSign.fileLogDebug, "[1] response download: " + JsonConvert.SerializeObject(new { response.StatusCode, response.ErrorMessage, response.Content }, Formatting.Indented), "", "Debug ");

                // Only exactly 200 counts: a 201 or 204 with a body is treated as failure and
                // retried.
                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }

                response = restClient.Execute<object>(request);
                ErrorLog.WriteToErrorLog(ZaldezoSign.fileLogDebug, "[2] response download: " + JsonConvert.SerializeObject(new { response.StatusCode, response.ErrorMessage, response.Content }, Formatting.Indented), "", "Debug ");

                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }

                // A plain substring test; after UseHttpsForDomain every DNS-host address contains
                // https, so for those the reset always runs before the last attempt.
                if (uri.Contains("https"))
                {
                    SecurityHelper.SetSecurityProtocol(uri);
                }

                response = restClient.Execute<object>(request);
                ErrorLog.WriteToErrorLog(ZaldezoSign.fileLogDebug, "[3] response download: " + JsonConvert.SerializeObject(new { response.StatusCode, response.ErrorMessage, response.Content }, Formatting.Indented), "", "Debug ");

                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(ZaldezoSign.fileLog, ex.Message, ex.StackTrace, "Loi ");
                return string.Empty;
            }
        }

        private static string UseHttpsForDomain(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return uri;
            }

            if (!Uri.TryCreate(uri.Contains("://", StringComparison.Ordinal) ? uri : $"https://{uri}", UriKind.Absolute, out var parsedUri) ||
                parsedUri.HostNameType != UriHostNameType.Dns)
            {
                return uri;
            }

            return $"{Uri.UriSchemeHttps}://{parsedUri.Authority}{parsedUri.PathAndQuery}";
        }

        /// <summary>
        /// Same three-attempt pattern, but the address is used as given, jsonBody is serialized by
        /// RestSharp into the request body, and only exceptions are logged.
        /// </summary>
        public static string CallApiToCloudCa(string uri, string resource, string token, object jsonBody, Method method = Method.Post)
        {
            try
            {
                var restClient = new RestClient(new Uri(uri));

                var request = new RestRequest(resource, method);

                request.AddHeader("Authorization", $"Bearer {token}");
                request.AddHeader("Content-Type", $"application/json");
                request.AddJsonBody(jsonBody);
                var response = restClient.Execute<object>(request);

                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }

                response = restClient.Execute<object>(request);
                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }

                if (uri.Contains("https"))
                {
                    SecurityHelper.SetSecurityProtocol(uri);
                }

                response = restClient.Execute<object>(request);
                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Content;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(ZaldezoSign.fileLog, ex.Message, ex.StackTrace, "Loi cloud ca");
                return string.Empty;
            }
        }
    }
}
